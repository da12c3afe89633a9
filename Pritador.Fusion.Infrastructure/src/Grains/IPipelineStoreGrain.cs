/*
 * Orleans contract for the Guid-keyed grain that holds the pipeline index. It accepts new
 * topologies and returns the whole index wrapped in Immutable, so the index is passed without a
 * deep copy.
 */
using Orleans;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IPipelineStoreGrain : IGrainWithGuidKey
{
    [AlwaysInterleave, ReadOnly]
    Task AddAsync(PipelineTopology topology, CancellationToken cancellationToken);

    [AlwaysInterleave, ReadOnly]
    Task<Immutable<PipelineIndex>> GetAllAsync(CancellationToken cancellationToken = default);
}
