/*
 * Resource trait for a resource that can be started and stopped.
 */
using Orleans;

using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Infrastructure.Traits;

public interface IResourceService : IResourceTrait
{
    Task StartAsync();

    Task StopAsync();
}
