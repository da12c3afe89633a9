/*
 * Everything a resource command call receives: a logger, the resource and command, typed
 * configuration, a grain factory and trait lookup.
 */
using Microsoft.Extensions.Logging;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Resources;

public interface IResourceCommandContext
{
    ILogger Logger { get; }
    Resource Resource { get; }
    ResourceCommand Command { get; }
    T Configuration<T>() where T : class;
    IGrainFactory GrainFactory { get; }
    T GetResourceTrait<T>() where T : class, IResourceTrait;
}
