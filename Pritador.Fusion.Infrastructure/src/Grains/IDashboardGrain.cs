/*
 * Guid-keyed dashboard grain. It updates from a data source or from a whole dashboard, starts,
 * stops, copies to a new id, deletes, reads, publishes, and clears cached data sources.
 * StartAsync, StopAsync and the dashboard overload of UpdateAsync are not marked AlwaysInterleave,
 * while every other method is. The dashboard is passed wrapped in Immutable, so Orleans does not
 * copy it and it should not be mutated.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IDashboardGrain : IGrainWithGuidKey
{
    [AlwaysInterleave]
    Task<DashboardUpdateStatus> UpdateAsync(DashboardDataSource dataSource,
        CancellationToken cancellationToken);

    Task UpdateAsync(Immutable<Domain.Dashboards.Dashboard> dashboard,
        CancellationToken cancellationToken = default);

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    [ReadOnly]
    [AlwaysInterleave]
    Task<Guid> CopyAsync(CancellationToken cancellationToken);

    [ReadOnly]
    [AlwaysInterleave]
    Task DeleteAsync(CancellationToken cancellationToken = default);

    [ReadOnly]
    [AlwaysInterleave]
    Task<Immutable<Domain.Dashboards.Dashboard>> GetAsync(CancellationToken cancellationToken);

    [AlwaysInterleave]
    Task PublishAllAsync(CancellationToken cancellationToken);

    [AlwaysInterleave]
    Task DeleteCacheAsync(string[] dataSources, CancellationToken cancellationToken);
}
