/*
 * Orleans contract for one resource, keyed by a Guid: replacing, copying, deleting and reading it,
 * and creating a link string. Every member always interleaves, so no call on the grain waits for
 * another to finish.
 */
using Orleans;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IResourceGrain : IGrainWithGuidKey
{
    /// <summary>
    /// The resource arrives wrapped in Immutable, so the sender must not change it after the call.
    /// </summary>
    [AlwaysInterleave]
    Task UpdateAsync(Immutable<Resource> resource, CancellationToken cancellationToken = default);

    [AlwaysInterleave, ReadOnly]
    Task<Guid> CopyAsync(CancellationToken cancellationToken = default);

    [AlwaysInterleave, ReadOnly]
    Task DeleteAsync(CancellationToken cancellationToken = default);

    [AlwaysInterleave, ReadOnly]
    Task<Resource> GetAsync(CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task<string> CreateLinkAsync(CancellationToken cancellationToken = default);
}
