/*
 * Orleans contract, keyed by a Guid, for one pipeline: replacing its topology, updating its
 * execution, copying, deleting and reading it. The two update methods do not interleave, so
 * Orleans never runs them concurrently on the same pipeline.
 */
using Orleans;
using Orleans.Concurrency;

using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IPipelineGrain : IGrainWithGuidKey
{
    #region Update Methods

    Task UpdateAsync(PipelineTopology topology, CancellationToken cancellationToken = default);

    Task UpdateExecutionAsync(CancellationToken cancellationToken = default);

    #endregion Update Methods

    [AlwaysInterleave, ReadOnly]
    Task<Guid> CopyAsync(CancellationToken cancellationToken = default);

    [AlwaysInterleave, ReadOnly]
    Task DeleteAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The topology comes back wrapped in Immutable, so Orleans skips the deep copy and callers
    /// must not modify it.
    /// </summary>
    [AlwaysInterleave, ReadOnly]
    Task<Immutable<PipelineTopology>> GetAsync(CancellationToken cancellationToken = default);
}
