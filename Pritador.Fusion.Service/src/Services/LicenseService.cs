/*
 * Wraps an ILicenseProvider and turns its license into the service's own License model. Every
 * provider call goes through ExecuteAsync on a dedicated task scheduler. Provider failures are
 * logged and rethrown as API exceptions with code 00100. GetLicenseAsync caches the built License.
 * UpdateLicenseAsync, RefreshAsync and each activation and deactivation method (through
 * RefreshAsync) rebuild that cache afterwards, while ResetAsync does not. GetLicenseInternalAsync
 * maps the provider status and kind to the domain status and type, builds dashboard and resource
 * meters from license metadata and the current allocations, and then may override the status to OK
 * based on the grace period check.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Licensing;
using Microsoft.Extensions.Logging;
using License = Pritador.Fusion.Infrastructure.Domain.Licensing.License;
using LicenseMeter = Pritador.Fusion.Infrastructure.Domain.Licensing.LicenseMeter;
using LicenseStatus = Pritador.Fusion.Infrastructure.Domain.Licensing.LicenseStatus;

namespace Pritador.Fusion.Service.Services;

public class LicenseService : ILicenseService
{
    private readonly ILogger<LicenseService> _log;

    public LicenseService(ILicenseProvider licenseProvider, ILogger<LicenseService> log)
    {
        // Starts with no allocations, so meters count zero entities until UpdateLicenseAsync
        // supplies some.
        LicensedEntities = ImmutableHashSet<LicenseAllocation>.Empty;
        LicenseProvider  = licenseProvider;
        // One logger instance backs both _log, used inside the provider callbacks, and the Log
        // property.
        Log              = _log                                   = log;
        // The first demo check deadline is one DemoCheckPeriod after construction;
        // SetNextLicenseCheckAsync moves it forward from the current time.
        NextLicenseCheck = DateTime.UtcNow.Add(LicenseConstants.DemoCheckPeriod);
        // ExecuteAsync queues every provider call on this scheduler rather than running it on the
        // caller's context.
        TaskScheduler    = new ThreadPoolTaskScheduler(1, "LicenseService");
    }

    /// <summary>
    /// Cached result of GetLicenseInternalAsync; null until the first read, update or refresh.
    /// </summary>
    private License? License { get; set; }

    /// <summary>
    /// Replaced as a whole and never mutated, so a local copy taken in GetLicenseInternalAsync
    /// stays consistent while the license is built.
    /// </summary>
    private ImmutableHashSet<LicenseAllocation> LicensedEntities { get; set; }

    private ILicenseProvider LicenseProvider { get; }

    private ILogger Log { get; }

    private DateTime NextLicenseCheck { get; set; }

    /// <summary>
    /// Two seconds before the next check, e.g. a check due at 12:00:00 gives 11:59:58; reported as
    /// DemoDateExpires for licenses whose final status is not OK.
    /// </summary>
    private DateTime NextResetTime => NextLicenseCheck.AddSeconds(-2);

    private TaskScheduler TaskScheduler { get; }

    /// <summary>
    /// The provider is only consulted when nothing is cached; later calls return the cached object
    /// until something rebuilds it.
    /// </summary>
    public async ValueTask<License> GetLicenseAsync() => License ??= await GetLicenseInternalAsync();

    private async Task<License> GetLicenseInternalAsync()
    {
        // Whatever the provider throws, callers see an API exception with code 00100 and the
        // original message appended.
        var lic = await ExecuteAsync(provider =>
        {
            try
            {
                return provider.GetLicense();
            }
            catch (LicenseException ex)
            {
                _log.LogError(ex, "Failed to get license");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to get license, {ex.Message}").Build();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to get license: unexpected error");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to get license: unexpected error, {ex.Message}").Build();
            }
        });

        // Snapshot so both meters and the LicensedEntities set below use the same allocations even
        // if UpdateLicenseAsync replaces the property meanwhile.
        var licensedEntities = LicensedEntities;

        (IEnumerable<Guid> Entities, LicenseMeter Meter) GetApiMeterAndEntities(string meterKey, string entityKey)
        {
            // The metadata value is the allowed total; count is how many allocations carry this
            // entity type.
            var total = lic.GetMetadata(meterKey).ToInt32();
            var count = licensedEntities.Count(x => x.EntityType == entityKey);

            // Trial or inactive licenses report -1 as their total, and the Take below then uses
            // the full set count so no entity is cut off.
            if (lic.IsAnyTrial || !lic.IsActive)
                total = -1;

            // Example: a total of 5 with 7 dashboard allocations keeps the first 5 in the set's
            // enumeration order.
            var entities = licensedEntities.Where(x => x.EntityType == entityKey)
                                                              .Take(total >= 0 ? total : licensedEntities.Count)
                                                              .Select(x => x.EntityId).ToArray();

            var meter = new LicenseMeter(meterKey, total, count);

            return (entities, meter);
        }

        // ProductId and Features are left empty, and the meters are built for dashboards first,
        // then resources.
        var licenseInfo = new License
        {
            ProductId    = string.Empty,
            DateExpires  = lic.DateExpires,
            TrialDateExpires  = lic.DateExpires,
            Features  = new List<string>(),
            Online       = lic.Mode == LicenseActivationMode.Online,
            Status       = lic.Status switch
                           {
                               Pritador.Licensing.LicenseStatus.Active      => LicenseStatus.OK,
                               Pritador.Licensing.LicenseStatus.Trial       => LicenseStatus.Demo,
                               Pritador.Licensing.LicenseStatus.Expired     => LicenseStatus.Expired,
                               Pritador.Licensing.LicenseStatus.Blacklisted => LicenseStatus.Blocked,
                               Pritador.Licensing.LicenseStatus.Suspended   => LicenseStatus.Blocked,
                               _                                          => LicenseStatus.Invalid
                           },
            LicenseKey   = lic.LicenseKey,
            LicenseType  = lic.IsAnyTrial ? LicenseType.Trial : LicenseType.Standard,
            LicensedTo   = new Licensee(lic.IssuedTo?.Name ?? string.Empty, lic.IssuedTo?.Company ?? string.Empty),
            Meters       =
            [
                GetApiMeterAndEntities(LicenseMetadata.Dashboards, LicenseConstants.DashboardKind).Meter,
                GetApiMeterAndEntities(LicenseMetadata.Resources, LicenseConstants.ResourceKind).Meter
            ],
            Issues = lic.Issues.Select(x => new LicenseIssue { Message = x.Message }).ToArray()
        };

        // If IsActiveOrInGracePeriod holds for the current time with GracePeriodDays, the status
        // becomes OK whatever the switch above produced; otherwise the mapped status stays.
        licenseInfo.Status =
            !lic.IsActiveOrInGracePeriod(DateTime.UtcNow, TimeSpan.FromDays(LicenseConstants.GracePeriodDays))
                ? licenseInfo.Status
                : LicenseStatus.OK;

        if (licenseInfo.Status != LicenseStatus.OK)
        {
            // Only non-OK licenses get a demo expiry, taken from NextResetTime at build time.
            licenseInfo.DemoDateExpires = NextResetTime;
        }

        // Every allocated entity id is listed here, including those beyond a meter's total.
        licenseInfo.LicensedEntities
            = licensedEntities.Select(x => x.EntityId)
                              .ToHashSet();

        return licenseInfo;
    }

    public ValueTask SetNextLicenseCheckAsync()
    {
        // This moves NextResetTime too, but an already cached License keeps its old
        // DemoDateExpires until it is rebuilt.
        NextLicenseCheck = DateTime.UtcNow.Add(LicenseConstants.DemoCheckPeriod);

        return ValueTask.CompletedTask;
    }

    public async ValueTask<bool> QueryAsync(Predicate<License> query)
    {
        // Builds the license first when nothing is cached, so the predicate never receives null.
        var license = await GetLicenseAsync();

        return query(license);
    }

    public async ValueTask UpdateLicenseAsync(IReadOnlyCollection<LicenseAllocation> allocations)
    {
        // A null collection is treated as no allocations; duplicate allocations collapse in the
        // hash set.
        LicensedEntities = (allocations ?? Array.Empty<LicenseAllocation>()).ToArray().ToImmutableHashSet();

        // Rebuilt after the assignment so the meters and entity ids reflect the new allocations.
        License = await GetLicenseInternalAsync();
    }

    public async Task RefreshAsync()
    {
        // The provider's Refresh result is discarded; only an exception stops the rebuild below.
        await ExecuteAsync(provider =>
        {
            try
            {
                return provider.Refresh();
            }
            catch (LicenseException ex)
            {
                _log.LogError(ex, "Failed to refresh license");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to refresh license: {ex.Message}").Build();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to refresh license: unexpected error");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to refresh license: unexpected error, {ex.Message}").Build();
            }
        });

        License = await GetLicenseInternalAsync();
    }

    public Task ResetAsync()
    {
        // Unlike the other operations this leaves the cached License as it was, so GetLicenseAsync
        // keeps returning the previous data until something rebuilds it.
        return ExecuteAsync(provider =>
        {
            try
            {
                return provider.Reset();
            }
            catch (LicenseException ex)
            {
                _log.LogError(ex, "Failed to reset license");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to reset license: {ex.Message}").Build();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to reset license: unexpected error");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to reset license: unexpected error, {ex.Message}").Build();
            }
        });
    }

    public async Task<bool> ActivateTrialAsync()
    {
        var result = await ExecuteAsync(provider =>
        {
            try
            {
                return provider.ActivateTrialOnline();
            }
            catch (LicenseException ex)
            {
                _log.LogError(ex, "Failed to activate trial");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to activate trial: {ex.Message}").Build();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to activate trial: unexpected error");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to activate trial: unexpected error, {ex.Message}").Build();
            }
        });

        // Runs even when the activation result reports failure; it rebuilds the cached license,
        // and if it throws, the activation result is not returned.
        await RefreshAsync();

        return result.IsSuccess;
    }

    public async Task<string> GetOfflineActivationRequestDataAsync(LicenseActivation activation)
    {
        var data = await ExecuteAsync(provider =>
        {
            try
            {
                return provider.GenerateOfflineActivationRequest(activation);
            }
            catch (LicenseException ex)
            {
                _log.LogError(ex, "Failed to retrieve offline activation request data");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to retrieve offline activation request data: {ex.Message}").Build();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to retrieve offline activation request data: unexpected error");

                throw new ApiExceptionBuilder().Code("00100")
                    .Message($"Failed to retrieve offline activation request data: unexpected error, {ex.Message}").Build();
            }
        });

        // The generated request bytes are decoded as UTF-8 text for the caller.
        return System.Text.Encoding.UTF8.GetString(data.Data.Span);
    }

    public async Task<bool> ActivateOfflineAsync(LicenseActivation activation)
    {
        var result = await ExecuteAsync(provider =>
        {
            try
            {
                return provider.ActivateOffline(activation);
            }
            catch (LicenseException ex)
            {
                _log.LogError(ex, "Failed to activate offline");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to activate offline: {ex.Message}").Build();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to activate offline: unexpected error");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to activate offline: unexpected error, {ex.Message}").Build();
            }
        });

        await RefreshAsync();

        return result.IsSuccess;
    }

    public async Task<bool> ActivateOnlineAsync(LicenseActivation activation)
    {
        var result = await ExecuteAsync(provider =>
        {
            try
            {
                return provider.ActivateOnline(activation);
            }
            catch (LicenseException ex)
            {
                _log.LogError(ex, "Failed to activate online");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to activate online: {ex.Message}").Build();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to activate online: unexpected error");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to activate online: unexpected error, {ex.Message}").Build();
            }
        });

        // Online activation is the one path that logs the provider and result codes.
        _log.LogInformation("License activation result: {ProviderResultCode} / {ResultCode}", result.ProviderResultCode, result.ResultCode);

        await RefreshAsync();

        return result.IsSuccess;
    }

    public async Task DeactivateOnlineAsync()
    {
        await ExecuteAsync(provider =>
        {
            try
            {
                // Deactivation and the local reset share one scheduled callback; if deactivation
                // throws, Reset is skipped.
                provider.DeactivateOnline();

                provider.Reset();

                // The value only satisfies ExecuteAsync's generic result type.
                return true;
            }
            catch (LicenseException ex)
            {
                _log.LogError(ex, "Failed to deactivate online");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to deactivate online: {ex.Message}").Build();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to deactivate online: unexpected error");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to deactivate online: unexpected error, {ex.Message}").Build();
            }
        });

        await RefreshAsync();
    }

    public async Task DeactivateOfflineAsync()
    {
        await ExecuteAsync(provider =>
        {
            try
            {
                // Offline deactivation only resets local state; no provider deactivation call is
                // made.
                provider.Reset();

                return true;
            }
            catch (LicenseException ex)
            {
                _log.LogError(ex, "Failed to deactivate offline");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to deactivate offline: {ex.Message}").Build();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to deactivate offline: unexpected error");

                throw new ApiExceptionBuilder().Code("00100").Message($"Failed to deactivate offline: unexpected error, {ex.Message}").Build();
            }
        });

        await RefreshAsync();
    }

    private Task<T> ExecuteAsync<T>(Func<ILicenseProvider, T> action)
    {
        // StartNew with an explicit scheduler runs the delegate there; an exception thrown inside
        // it faults the returned task and is rethrown where the task is awaited.
        return System.Threading.Tasks.Task.Factory.StartNew(() => action(LicenseProvider), System.Threading.CancellationToken.None, TaskCreationOptions.None, TaskScheduler);
    }
}
