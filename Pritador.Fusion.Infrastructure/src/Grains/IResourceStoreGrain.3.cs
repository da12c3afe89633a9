/*
 * Orleans contract for the Guid-keyed grain that holds the resource index. It reads the whole
 * index and creates resources, and both members always interleave, so a create can overlap an
 * index read.
 */
using Orleans;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IResourceStoreGrain : IGrainWithGuidKey
{
    [AlwaysInterleave, ReadOnly]
    Task<ResourceIndex> GetAllAsync(CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task CreateAsync(Resource resource, CancellationToken cancellationToken = default);
}
