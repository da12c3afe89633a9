/*
 * An Orleans grain that sits in front of a license service. Admin requests to activate,
 * deactivate, start a trial or refresh are passed to that service, and after most of them the
 * grain broadcasts the current license and allocations on a broadcast stream. It keeps an
 * in-memory set of license allocations (an entity ID plus an entity kind), checks a proposed set
 * against the license's per-kind meters, stores the accepted IDs through the repository and pushes
 * them to the service. On activation it loads the allocations and registers a periodic reminder:
 * while the license counts as demo, that reminder cancels running pipeline jobs and raises an
 * alert. A one-time initialization, guarded by a system flag, allocates existing resources and
 * dashboards up to the meter limits when a valid license has no licensed entities.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;

using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Domain.System;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Service.Options;
using Pritador.Fusion.Service.Persistence;
using Pritador.Fusion.Service.Persistence.Sqlite;
using Pritador.Fusion.Service.Services;
using Pritador.Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Orleans.Concurrency;
using Orleans.Runtime;
using License = Pritador.Fusion.Infrastructure.Domain.Licensing.License;
using LicenseStatus = Pritador.Fusion.Infrastructure.Domain.Licensing.LicenseStatus;

namespace Pritador.Fusion.Service.Grains;

/// <summary>
/// Grain that controls license management.
/// </summary>
/// <param name="serviceOptions"><see cref="ServiceOptions"/>.</param>
/// <param name="licenseService"><see cref="ILicenseService"/>.</param>
/// <param name="logger"><see cref="ILogger"/>.</param>
/// <param name="clusterClient"><see cref="IClusterClient"/>.</param>
/// <param name="licenseRepository"><see cref="ILicenseRepository"/>.</param>
public class LicenseGrain(IOptionsMonitor<ServiceOptions> serviceOptions, ILicenseService licenseService, ILogger<LicenseGrain> logger, IClusterClient clusterClient, ILicenseRepository licenseRepository)
    : Grain, ILicenseGrain, IRemindable
{
    private IClusterClient ClusterClient { get; } = clusterClient;
    private ILicenseService LicenseService { get; } = licenseService;
    private ILicenseRepository LicenseRepository { get; } = licenseRepository;
    private IOptionsMonitor<ServiceOptions> Options { get; } = serviceOptions;
    private ILogger Logger { get; } = logger;

    /// <summary>
    /// Stays null until OnActivateAsync assigns it, so anything that broadcasts must run after that
    /// assignment.
    /// </summary>
    private IBroadcastStream<LicenseEvent> LicenseEventStream { get; set; } = null!;

    /// <summary>
    /// Both supervisor and alert manager are addressed as single grains under Guid.Empty, and the
    /// reference is resolved again on every access.
    /// </summary>
    private IAlertManagerGrain AlertManager => ClusterClient.GetGrain<IAlertManagerGrain>(Guid.Empty);

    private IPipelineSupervisorGrain PipelineSupervisor => ClusterClient.GetGrain<IPipelineSupervisorGrain>(Guid.Empty);

    /// <summary>
    /// Starts empty and is replaced only by RefreshAllocationsAsync or an accepted
    /// SetAllocationsAsync. When setup is not complete it stays empty, and broadcasts carry no
    /// allocations.
    /// </summary>
    private LicenseAllocations LicenseAllocations { get; set; } = new(Array.Empty<LicenseAllocation>());

    /// <inheritdoc />
    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        // The stream is assigned first because RefreshAllocationsAsync ends in a broadcast through
        // it.
        LicenseEventStream = this.GetStream<LicenseEvent>(BroadcastStreamId.Create(Constants.LicenseNamespace, Guid.Empty));
        await RefreshAllocationsAsync();
        await LicenseService.SetNextLicenseCheckAsync();
        // Due time zero makes the first deactivation check fire right away; later checks repeat
        // every DemoCheckPeriod. The name must match the string tested in ReceiveReminder.
        await this.RegisterOrUpdateReminder("CheckLicenseDeactivation", TimeSpan.Zero, LicenseConstants.DemoCheckPeriod);
        await DispatchLicenseStatusAsync();
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<bool> ActivateTrialAsync()
    {
        var result = await LicenseService.ActivateTrialAsync();
        await DispatchLicenseStatusAsync();
        return result;
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task RefreshAsync()
    {
        await LicenseService.RefreshAsync();
        await DispatchLicenseStatusAsync();
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task ResetAsync()
    {
        await LicenseService.ResetAsync();
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<string> GetOfflineActivationRequestDataAsync(LicenseActivationRequest licenseActivationRequest)
    {
        // The request data is built from the license key alone, with no activation data.
        var tmp = new LicenseActivation(licenseActivationRequest.LicenseKey);

        return await LicenseService.GetOfflineActivationRequestDataAsync(tmp);
    }

    /// <inheritdoc />
    public async Task<License> GetLicenseAsync()
    {
        return await LicenseService.GetLicenseAsync();
    }

    /// <summary>
    /// Runs on every reminder tick. It reads the demo state, schedules the service's next check and
    /// broadcasts status, all before deciding anything. Jobs are touched only when the license is
    /// demo and at least one job is active.
    /// </summary>
    private async Task CheckLicenseDeactivation()
    {
        var isDemo = await LicenseService.QueryAsync(LicenseEvaluation.IsDemo);
        await LicenseService.SetNextLicenseCheckAsync();
        await DispatchLicenseStatusAsync();

        if (!isDemo)
        {
            return;
        }

        var activeJobs = await PipelineSupervisor.GetActiveJobsAsync(CancellationToken.None);

        if (activeJobs.Count == 0)
        {
            return;
        }

        Logger.LogInformation("Inactive license. Stopping all running jobs");
        // The job count was read before cancelling, so the alert reports how many jobs were
        // running at that moment.
        await PipelineSupervisor.CancelAllJobsAsync();

        // The F0 format rounds the period's hours to a whole number; a period of 1.5 hours would
        // read "2 hour".
        await AlertManager.DispatchAsync(new AlertBuilder()
            .Title("Running Flows Cancelled")
            .Message($"{activeJobs.Count} job(s) were cancelled after the {LicenseConstants.DemoCheckPeriod.TotalHours:F0} hour demo period.")
            .Build().AsImmutable());
    }

    async Task IRemindable.ReceiveReminder(string reminderName, TickStatus status)
    {
        if (reminderName == "CheckLicenseDeactivation")
        {
            await CheckLicenseDeactivation();
        }
        else
        {
            Logger.LogInformation("Invalid Reminder to PipelineSupervisorGrain: {ReminderName}", reminderName);
        }
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<LicenseActivationResponse> ActivateOfflineAsync(LicenseActivationRequest licenseActivationRequest)
    {
        // The encoding runs before the try, so a failure here reaches the caller without the
        // status broadcast in the finally block.
        var activationBytes = Encoding.UTF8.GetBytes(licenseActivationRequest.ActivationData);

        try
        {
            var tmp = new LicenseActivation(licenseActivationRequest.LicenseKey, new LicenseActivationData(activationBytes));

            var status = await LicenseService.ActivateOfflineAsync(tmp);

            var license = await GetLicenseAsync();

            // The status flag from the service and a freshly read license are returned together
            // with no error text.
            return new LicenseActivationResponse(status, license, null);
        }
        catch (LicenseException e)
        {
            Logger.LogError(e, "Got licensing exception while activating license offline");

            // A licensing exception's own message goes back to the caller, while other exceptions
            // below only report "Unexpected Error".
            return new LicenseActivationResponse(false, null, e.Message);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Got unexpected exception while activating license offline");

            return new LicenseActivationResponse(false, null, "Unexpected Error");
        }
        finally
        {
            // Runs on success and on both failure paths, so subscribers see the license as it
            // stands even after a failed activation.
            await DispatchLicenseStatusAsync();
        }
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<LicenseActivationResponse> ActivateOnlineAsync(LicenseActivationRequest licenseActivationRequest)
    {
        // Same shape as ActivateOfflineAsync, except that only the key is sent and there is no
        // activation data to encode.
        try
        {
            var tmp = new LicenseActivation(licenseActivationRequest.LicenseKey);

            var result = await LicenseService.ActivateOnlineAsync(tmp);

            var license = await GetLicenseAsync();

            return new LicenseActivationResponse(result, license, null);
        }
        catch (LicenseException e)
        {
            Logger.LogError(e, "Got licensing exception while activating license online");

            return new LicenseActivationResponse(false, null, e.Message);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Got unexpected exception while activating license online");

            return new LicenseActivationResponse(false, null, "Unexpected Error");
        }
        finally
        {
            await DispatchLicenseStatusAsync();
        }
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task DeactivateOnlineAsync()
    {
        await LicenseService.DeactivateOnlineAsync();
        await DispatchLicenseStatusAsync();
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task DeactivateOfflineAsync()
    {
        await LicenseService.DeactivateOfflineAsync();
        await DispatchLicenseStatusAsync();
    }

    /// <summary>
    /// Broadcasts the current license to any subscribers.
    /// </summary>
    [Authorize(Admin = true)]
    private async Task DispatchLicenseStatusAsync()
    {
        // The license is read fresh from the service each time, and the allocation list is copied
        // into an immutable array for the event.
        var license = await LicenseService.GetLicenseAsync();
        await LicenseEventStream.PublishAsync(new LicenseUpdatedEvent(license, LicenseAllocations.Allocations.ToArray().ToImmutableArray()));
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<SetLicenseAllocationsResponse> RemoveAllocationAsync(Guid entityId, CancellationToken cancellationToken)
    {
        // Drops every allocation carrying this ID, including duplicates. If none match, the
        // unchanged set is submitted again and still goes through the limit check.
        var items = LicenseAllocations.Allocations.Where(x => x.EntityId != entityId).ToArray();
        var request = new SetLicenseAllocationsRequest
        {
            Allocations = items
        };
        return await SetAllocationsAsync(request, cancellationToken);
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<SetLicenseAllocationsResponse> AddAllocationAsync(LicenseAllocation allocation, CancellationToken cancellationToken)
    {
        // Appends without checking for an existing entry with the same ID, so the limit check in
        // SetAllocationsAsync is the only guard.
        var items = LicenseAllocations.Allocations.Append(allocation).ToArray();
        var request = new SetLicenseAllocationsRequest
        {
            Allocations = items
        };
        return await SetAllocationsAsync(request, cancellationToken);
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<SetLicenseAllocationsResponse> SetAllocationsAsync(SetLicenseAllocationsRequest setAllocationsRequest, CancellationToken cancellationToken)
    {
        // Maps each allocation entity kind to the license meter that limits it. Only these two
        // kinds are checked, and entries of any other kind pass unchecked.
        IReadOnlyDictionary<string,string> map = new Dictionary<string, string>
        {
            { LicenseConstants.DashboardKind, LicenseMetadata.Dashboards },
            { LicenseConstants.ResourceKind, LicenseMetadata.Resources }
        };

        var license = await LicenseService.GetLicenseAsync();
        // A kind passes when its meter's Allowed is negative, or when Allowed is at least the
        // number of requested entries of that kind. The whole request passes only if both kinds
        // pass. Example: Allowed 3 for dashboards and 4 dashboard entries requested gives false,
        // so nothing is stored.
        var allocationTest = map.Select(kvp =>
                license.Meter(kvp.Value).Allowed < 0 ||
                license.Meter(kvp.Value).Allowed >=
                setAllocationsRequest.Allocations.Count(x => x.EntityType == kvp.Key))
            .All(x => x);

        if (allocationTest)
        {
            // Only entity IDs are stored through the repository; the entity kinds are kept in
            // memory and passed to the service.
            var allocationArray = setAllocationsRequest.Allocations.Select(x => x.EntityId).ToArray();
            await LicenseRepository.SetAllocationsAsync(allocationArray, cancellationToken);
            await UpdateLicenseServiceAsync(setAllocationsRequest.Allocations);
        }

        // Used counts the grain's current allocations. After an accepted request these are the new
        // set; after a rejected one they are still the previous set.
        var counts = map.Select(x => new SetLicenseAllocationsResponse.AllocationCount
        {
            EntityType = x.Key,
            Allowed = license.Meter(x.Value).Allowed,
            Used = LicenseAllocations.Allocations.Count(a => x.Key == a.EntityType)
        }).ToArray();

        return new SetLicenseAllocationsResponse
        {
            Success = allocationTest,
            Counts = counts
        };
    }

    /// <summary>
    /// The service is updated first, then the in-memory set, then the broadcast, so the event
    /// carries the new allocations. If the service call throws, the old set stays in place.
    /// </summary>
    private async Task UpdateLicenseServiceAsync(IReadOnlyCollection<LicenseAllocation> allocations)
    {
        await LicenseService.UpdateLicenseAsync(allocations);
        LicenseAllocations = new LicenseAllocations(allocations);
        await DispatchLicenseStatusAsync();
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task RefreshAllocationsAsync(CancellationToken cancellationToken = default)
    {
        // Before setup is complete, nothing is loaded and nothing is broadcast from here.
        if (!Options.CurrentValue.Setup)
        {
            return;
        }

        LicenseAllocations = await LicenseRepository.GetAllocationsAsync(cancellationToken);
        await UpdateLicenseServiceAsync(LicenseAllocations.Allocations);
    }

    /// <inheritdoc />
    public Task<GetLicenseAllocationsResponse> GetAllocationsAsync(CancellationToken cancellationToken = default)
    {
        // Answered from memory without touching the repository; only the IDs are returned, not the
        // kinds.
        var result = LicenseAllocations.Allocations;

        var response = new GetLicenseAllocationsResponse
        {
            Allocations = result.Select(x => x.EntityId).ToArray()
        };

        return Task.FromResult(response);
    }

    private async Task AutomaticallyApplyLicensesAsync(CancellationToken cancellationToken)
    {
        var license = await LicenseService.GetLicenseAsync();

        // Proceeds only for a valid license whose licensed-entity list is null or empty.
        if (license.Status == LicenseStatus.Valid && !(license.LicensedEntities?.Any() ?? false))
        {
            var resourceStore = ClusterClient.GetGrain<IResourceStoreGrain>(Guid.Empty);
            var dashboardStore = ClusterClient.GetGrain<IDashboardStoreGrain>(Guid.Empty);

            var resources = await resourceStore.GetAllAsync(cancellationToken);
            var dashboards = await dashboardStore.GetAllAsync(cancellationToken);

            var resourceAllocations = LicenseGrain.GetAllocationsForLicenseType(resources.Items, x => x.Id, LicenseMetadata.Resources, Pritador.Fusion.Infrastructure.LicenseConstants.ResourceKind, ref license);

            var dashboardAllocations = LicenseGrain.GetAllocationsForLicenseType(dashboards.Items, x => x.Id, LicenseMetadata.Dashboards, Pritador.Fusion.Infrastructure.LicenseConstants.DashboardKind, ref license);

            // Resources come first, then dashboards, and the combined list still passes through
            // the meter check in SetAllocationsAsync.
            var allocations = resourceAllocations.Concat(dashboardAllocations).ToArray();

            var request = new SetLicenseAllocationsRequest { Allocations = allocations };

            await SetAllocationsAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Takes the first Allowed items in the collection's order. A missing meter gives zero items,
    /// and because Take returns nothing for a count of zero or less, a negative Allowed also yields
    /// no allocations here. Example: Allowed 2 with five resources gives allocations for the first
    /// two.
    /// </summary>
    static LicenseAllocation[] GetAllocationsForLicenseType<T>(ICollection<T> items, Func<T,Guid> selector, string meterKey, string entityType, ref License license)
    {
        var meter = license.Meter(meterKey);
        return items.Take(meter?.Allowed ?? 0).Select(x => new LicenseAllocation
        {
            EntityId = selector(x),
            EntityType = entityType
        }).ToArray();
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Before setup is complete, neither the flag check nor the automatic allocation runs.
        if (!Options.CurrentValue.Setup)
        {
            return;
        }

        Logger.LogInformation("Checking system flags...");

        try
        {
            var systemFlagsGrain = ClusterClient.GetGrain<ISystemFlagsGrain>(Guid.Empty);
            var flags = await systemFlagsGrain.FetchAsync(cancellationToken);

            // flag is not set
            if (!flags.Value.HasFlag(SystemFlagConstants.LicenseAutomaticAssign))
            {
                // The flag is set after this call whether or not anything was allocated, so
                // automatic allocation is attempted only until the flag is set once.
                await AutomaticallyApplyLicensesAsync(cancellationToken);

                // set flag
                await systemFlagsGrain.SetAsync(new SystemFlag(
                    SystemFlagConstants.LicenseAutomaticAssign,
                    null,
                    DateTime.UtcNow).AsImmutable(), cancellationToken);
            }

        }
        catch (Exception e)
        {
            // An exception here leaves the flag unset, so a later InitializeAsync call tries
            // again.
            Logger.LogError(e, "Unexpected exception while checking system flags");
        }
    }
}
