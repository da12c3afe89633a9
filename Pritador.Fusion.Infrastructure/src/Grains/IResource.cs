/*
 * Resource contract that adds asynchronous initialize and configure steps, each given an
 * IResourceContext.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IResource : IResourceTrait
{
    Task InitializeAsync(IResourceContext context);
    Task ConfigureAsync(IResourceContext context);
}
