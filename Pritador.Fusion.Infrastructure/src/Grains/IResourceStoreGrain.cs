/*
 * Orleans grain, addressed by a string key, with one read-only, always-interleaved call that
 * returns a ResourceIndex.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IResourceStoreGrain : IGrainWithStringKey
{
    [ReadOnly]
    [AlwaysInterleave]
    Task<ResourceIndex> GetAllAsync(CancellationToken cancellationToken = default);
}
