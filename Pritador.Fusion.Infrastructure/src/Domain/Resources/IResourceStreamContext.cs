/*
 * Inputs for a resource stream: the resource, a grain factory, a cancellation token, trait lookup
 * and an Orleans serializer.
 */
using Orleans;
using Orleans.Serialization;

namespace Pritador.Fusion.Infrastructure.Domain.Resources;

public interface IResourceStreamContext
{
    Resource Resource { get; }
    IGrainFactory GrainFactory { get; }
    CancellationToken CancellationToken { get; }
    T GetResourceTrait<T>() where T : class, IResourceTrait;
    Serializer Serializer { get; }
}
