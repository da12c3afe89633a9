/*
 * Context for setting up a resource: grain access, a lazily created alert dispatcher and trait
 * registration by type.
 */
using Pritador.Fusion.Infrastructure.Grains;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Resources;

public interface IResourceContext
{
    IGrainFactory GrainFactory { get; }
    Resource Resource { get; }
    Lazy<PipelineAlertDispatcher> AlertDispatcher { get; }
    IGrainBase GrainBase { get; }
    void RegisterTrait<T>() where T : class, IResourceTrait;
}
