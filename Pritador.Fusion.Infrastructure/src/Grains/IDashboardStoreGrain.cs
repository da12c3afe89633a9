/*
 * Guid-keyed store grain that lists all dashboards as an index and creates new ones; both calls
 * are AlwaysInterleave.
 */
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IDashboardStoreGrain : IGrainWithGuidKey
{
    [ReadOnly]
    [AlwaysInterleave]
    Task<Domain.Dashboards.DashboardIndex> GetAllAsync(CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task CreateAsync(Domain.Dashboards.Dashboard dashboard, CancellationToken cancellationToken = default);
}
