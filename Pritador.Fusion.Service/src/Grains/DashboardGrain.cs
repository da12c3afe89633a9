/*
 * Orleans grain keyed by a dashboard Guid that keeps an in-memory copy of the dashboard definition
 * loaded from the repository on activation. Its persisted grain state holds only the latest data
 * source per name. Admin calls edit, copy or delete the definition through the repository and the
 * license grain, or start and stop the assigned pipeline through the supervisor grain. Data source
 * updates are license-checked, cached in state and published on a broadcast stream scoped to this
 * dashboard's key. PublishAllAsync can replay that cache and DeleteCacheAsync announces removals.
 * State is written by a ten-second timer and again on deactivation, not on each update.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Service.Persistence;
using Pritador.Fusion.Service.Services;
using Orleans.Concurrency;
using Orleans.Runtime;

namespace Pritador.Fusion.Service.Grains;

public class DashboardGrain : Grain<DashboardState>, IDashboardGrain
{
    private readonly IDashboardRepository _dashboardRepository;
    private readonly ILicenseService _licenseService;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    public DashboardGrain(ILoggerFactory loggerFactory, IDashboardRepository dashboardRepository,
        ILicenseService licenseService, TimeProvider timeProvider)
    {
        _dashboardRepository = dashboardRepository;
        _licenseService = licenseService;
        _timeProvider = timeProvider;
        _logger = loggerFactory.CreateLogger<DashboardGrain>();

        // Created once and then changed in place by CopyDashboardModel, so the property needs no
        // setter and every read sees the latest copy.
        Dashboard = new Dashboard();
    }

    private IBroadcastStream<DashboardEvent> DataSources { get; set; } = null!;
    private ILicenseGrain LicenseGrain { get; set; } = null!;
    private Dashboard Dashboard { get; }
    private IGrainTimer? Timer { get; set; }

    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        var key = this.GetPrimaryKey();
        // The stream id combines the dashboard namespace with this grain's key, so each dashboard
        // publishes on its own stream.
        DataSources = this.GetStream<DashboardEvent>(BroadcastStreamId.Create(Constants.DashboardNamespace, key));
        // Every dashboard grain reaches the same license grain through the fixed Guid.Empty key.
        LicenseGrain = GrainFactory.GetGrain<ILicenseGrain>(Guid.Empty);

        var dashboard = await _dashboardRepository.GetAsync(key, cancellationToken);
        // The repository object is copied field by field into the owned Dashboard rather than
        // kept.
        CopyDashboardModel(dashboard.AsImmutable());
        
        // Loads only the cached data sources; the definition itself is not part of grain state.
        await ReadStateAsync();
        
        // First write comes 10 s after activation, then every 10 s. Changes from UpdateAsync and
        // DeleteCacheAsync live only in memory until the next tick or deactivation.
        Timer = this.RegisterGrainTimer(() => WriteStateAsync(), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    [Authorize(Admin = true)]
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // An empty PipelineId means no pipeline is assigned; the call logs a warning and returns
        // without error.
        if (Dashboard.PipelineId == Guid.Empty)
        {
            _logger.LogWarning("Pipeline not assigned to dashboard.");
            return;
        }

        var pipelineSupervisor = GrainFactory.GetGrain<IPipelineSupervisorGrain>(Guid.Empty);
        // The returned job's id is only logged; this grain keeps no reference to it.
        var job = await pipelineSupervisor.ExecuteAsync(Dashboard.PipelineId, null, cancellationToken);
        _logger.LogInformation("Started pipeline job <{PipelineJobId}> for dashboard.", job.Id);
    }

    [Authorize(Admin = true)]
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (Dashboard.PipelineId == Guid.Empty)
        {
            _logger.LogWarning("Pipeline not assigned to dashboard.");
            return;
        }

        var pipelineSupervisor = GrainFactory.GetGrain<IPipelineSupervisorGrain>(Guid.Empty);
        // Cancellation goes through the supervisor by pipeline id, since no job id is tracked
        // here.
        await pipelineSupervisor.CancelAllJobsAsync(Dashboard.PipelineId);
    }

    [Authorize(Admin = true)]
    public async Task<DashboardUpdateStatus> UpdateAsync(DashboardDataSource dataSource,
        CancellationToken cancellationToken)
    {
        // Without a license covering this dashboard, it returns LimitReached and neither caches
        // nor publishes.
        if (!await CheckLicenseAsync()) return DashboardUpdateStatus.LimitReached;

        // Keyed by name, so a newer update with the same name replaces the older one in the cache.
        State.LastDataSources[dataSource.Name] = dataSource;
        await DataSources.PublishAsync(dataSource);
        return DashboardUpdateStatus.Ok;
    }

    private ValueTask<bool> CheckLicenseAsync()
    {
        return _licenseService
            .QueryAsync(ctx => ctx.LicensedEntities != null && ctx.LicensedEntities.Contains(this.GetPrimaryKey()));
    }

    private void CopyDashboardModel(Immutable<Dashboard> dashboard)
    {
        Dashboard.Id = dashboard.Value.Id;
        Dashboard.DateCreated = dashboard.Value.DateCreated;
        Dashboard.DateLastModified = dashboard.Value.DateLastModified;
        
        Dashboard.Name = dashboard.Value.Name;
        Dashboard.Description = dashboard.Value.Description;
        Dashboard.TagId = dashboard.Value.TagId;
        Dashboard.PipelineId = dashboard.Value.PipelineId;
        // New dictionaries and lists are built for configuration, widgets and layouts, so the
        // grain's model holds its own collections rather than the caller's.
        Dashboard.Configuration = dashboard.Value.Configuration.ToDictionary(x => x.Key, x => x.Value);
        Dashboard.Widgets = dashboard.Value.Widgets.Select(x => new Widget
        {
            Id = x.Id,
            Kind = x.Kind,
            Title = x.Title,
            DateCreated = x.DateCreated,
            Configuration = x.Configuration.ToDictionary(kv => kv.Key, kv => kv.Value),
            Layouts = x.Layouts.Select(layout => new Layout
            {
                Id = layout.Id,
                Breakpoint = layout.Breakpoint,
                X = layout.X,
                Y = layout.Y,
                Width = layout.Width,
                Height = layout.Height,
                MinWidth = layout.MinWidth,
                MinHeight = layout.MinHeight,
                MaxWidth = layout.MaxWidth,
                MaxHeight = layout.MaxHeight
            }).ToList()
        }).ToList();
    }

    [Authorize(Admin = true)]
    public async Task UpdateAsync(Immutable<Dashboard> dashboard, CancellationToken cancellationToken = default)
    {
        var utcNow = _timeProvider.GetUtcNow().UtcDateTime;
        // The incoming model overwrites every copied field, including DateCreated, before the
        // modification time is stamped.
        CopyDashboardModel(dashboard);
        
        Dashboard.DateLastModified = utcNow;
        await _dashboardRepository.UpdateAsync(Dashboard, cancellationToken);
    }

    [Authorize(Admin = true)]
    public async Task<Guid> CopyAsync(CancellationToken cancellationToken)
    {
        var utcNow = _timeProvider.GetUtcNow().UtcDateTime;
        // Only the definition is copied; the cached data sources in State stay with this
        // dashboard.
        var copyDashboard = Dashboard.Copy();
        copyDashboard.DateCreated = utcNow;
        copyDashboard.DateLastModified = utcNow;
        copyDashboard.Name += " (copy)";

        await _dashboardRepository.AddAsync(copyDashboard, cancellationToken);
        await _dashboardRepository.UpdateAsync(copyDashboard, cancellationToken);

        // Registers a dashboard-kind license allocation for the new copy's id, which is also
        // returned.
        await LicenseGrain.AddAllocationAsync(new LicenseAllocation
        {
            EntityType = LicenseConstants.DashboardKind,
            EntityId = copyDashboard.Id
        }, cancellationToken);
        return copyDashboard.Id;
    }

    [Authorize(Admin = true)]
    public async Task DeleteAsync(CancellationToken cancellationToken)
    {
        try
        {
            // State is cleared first, then the license allocation and the repository entry. The
            // finally block deactivates the grain even if one of these throws.
            await ClearStateAsync();
            
            var id = this.GetPrimaryKey();
            await LicenseGrain.RemoveAllocationAsync(id);
            await _dashboardRepository.DeleteAsync(id, cancellationToken);
        }
        finally
        {
            DeactivateOnIdle();
        }
    }

    [Authorize]
    public Task<Immutable<Dashboard>> GetAsync(CancellationToken cancellationToken)
    {
        // Served from memory, so it reflects the last load or update without a repository read.
        return Task.FromResult(Dashboard.AsImmutable());
    }

    public override async Task OnDeactivateAsync(DeactivationReason reason, CancellationToken cancellationToken)
    {
        // State is written once more before the timer is disposed and dropped.
        await WriteStateAsync();
        Timer?.Dispose();
        Timer = null;
    }

    [Authorize]
    public async Task PublishAllAsync(CancellationToken cancellationToken)
    {
        // Republishes every cached data source concurrently; an empty cache publishes nothing.
        await Task.WhenAll(State.LastDataSources.Select(x => DataSources.PublishAsync(x.Value).AsTask()));
    }

    [Authorize(Admin = true)]
    public async Task DeleteCacheAsync(string[] dataSourceNames, CancellationToken cancellationToken)
    {
        var deleted = new List<DashboardDataSource>();
        // An empty name array clears the whole cache. Otherwise only the listed names are removed,
        // and unknown names are ignored.
        if (dataSourceNames.Length == 0)
        {
            deleted.AddRange(State.LastDataSources.Values);
            State.LastDataSources.Clear();
        }
        else
        {
            foreach (var dsName in dataSourceNames)
            {
                if (State.LastDataSources.TryGetValue(dsName, out var dataSource))
                {
                    deleted.Add(dataSource);
                }

                State.LastDataSources.Remove(dsName);
            }
        }

        // One delete event carrying name and topology id is published per removed entry; names
        // that were not cached publish nothing.
        await Task.WhenAll(deleted.Select(x =>
            DataSources.PublishAsync(new DashboardDataSourceDelete(x.Name, x.PipelineTopologyId)).AsTask()));
    }
}
