using Pritador.Fusion.Infrastructure.Domain.Resources;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IResourceGrain : IGrainWithGuidKey
{
    /// <summary>
    /// All calls here may interleave on one activation. Immutable skips Orleans' argument copy, so
    /// never change the resource after sending it.
    /// </summary>
    [AlwaysInterleave]
    Task UpdateAsync(Immutable<Resource> resource, CancellationToken cancellationToken = default);

    [ReadOnly]
    [AlwaysInterleave]
    Task<Guid> CopyAsync(CancellationToken cancellationToken = default);

    [ReadOnly]
    [AlwaysInterleave]
    Task DeleteAsync(CancellationToken cancellationToken = default);

    [ReadOnly]
    [AlwaysInterleave]
    Task<Resource> GetAsync(CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task<string> CreateLinkAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs a command of the handler registered for the resource's kind and answers with the
    /// handler's result as JSON.
    /// </summary>
    [AlwaysInterleave]
    Task<string> CommandAsync(ResourceCommand command, CancellationToken cancellationToken = default);

    /// <summary>
    /// The items of a named stream the resource's handler offers, each as JSON.
    /// </summary>
    [AlwaysInterleave]
    IAsyncEnumerable<string> StreamAsync(string streamName, CancellationToken cancellationToken = default);
}
