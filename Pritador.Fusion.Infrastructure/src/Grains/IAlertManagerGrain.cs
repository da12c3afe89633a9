/*
 * Guid-keyed Orleans grain contract for alerts: an index from a cutoff, dispatch, acknowledge by
 * id or cutoff, fetch one, and delete by cutoff. Every method is AlwaysInterleave, so calls may
 * interleave on one activation. Alerts travel wrapped in Immutable, so Orleans skips copying them
 * and neither side should mutate them.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IAlertManagerGrain : IGrainWithGuidKey
{
    [AlwaysInterleave]
    [ReadOnly]
    Task<Immutable<AlertIndex>> GetIndexAsync(DateTime? cutoff, CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task DispatchAsync(Immutable<Alert> alert, CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task AcknowledgeAllAsync(DateTime cutoff, CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task AcknowledgeAsync(Guid[] ids, CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    [ReadOnly]
    Task<Immutable<Alert>> GetAlertAsync(Guid id, CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task DeleteAlertsAsync(DateTime cutoff, CancellationToken cancellationToken = default);
}
