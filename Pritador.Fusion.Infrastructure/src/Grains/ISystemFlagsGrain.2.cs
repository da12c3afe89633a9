/*
 * Orleans contract for the Guid-keyed grain that holds system flags. It sets one flag at a time
 * and fetches the whole set, both wrapped in Immutable, so Orleans skips copying them and neither
 * side may modify them.
 */
using System.Threading;
using Orleans;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface ISystemFlagsGrain : IGrainWithGuidKey
{
    [AlwaysInterleave]
    Task SetAsync(Immutable<SystemFlag> flag, CancellationToken cancellationToken);

    [AlwaysInterleave, ReadOnly]
    Task<Immutable<SystemFlags>> FetchAsync(CancellationToken cancellationToken);
}
