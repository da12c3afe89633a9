/*
 * Contract for a resource implementation: a resource trait that also supports both synchronous and
 * asynchronous disposal. It is set up through InitializeAsync and ConfigureAsync, each given an
 * IResourceContext.
 */
using Orleans;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains;


public interface IResource : IResourceTrait, IAsyncDisposable, IDisposable
{
    Task InitializeAsync(IResourceContext context);

    [AlwaysInterleave]
    Task ConfigureAsync(IResourceContext context);
}
