using Microsoft.Extensions.Logging;
using Orleans;
using Orleans.Runtime;
using Orleans.Serialization;

namespace Pritador.Fusion.Infrastructure.Domain.Resources;

/// <summary>
/// What a resource handler gets for one command or stream of a resource: the resource's state and
/// configuration, and the traits its controller registered on the resource grain. Command is null
/// for a stream.
/// </summary>
public class DefaultResourceHandlerContext(
    ILogger logger,
    IGrainFactory grainFactory,
    IGrainContext grainContext,
    Resource resource,
    ResourceCommand command,
    Serializer serializer,
    CancellationToken cancellationToken) : IResourceCommandContext, IResourceStreamContext
{
    public ILogger Logger { get; } = logger;
    public Resource Resource { get; } = resource;
    public ResourceCommand Command { get; } = command;
    public IGrainFactory GrainFactory { get; } = grainFactory;
    public Serializer Serializer { get; } = serializer;
    public CancellationToken CancellationToken { get; } = cancellationToken;

    /// <summary>
    /// Binds the resource's configuration (flat "a:b" keys) to T.
    /// </summary>
    public T Configuration<T>() where T : class => Resource.Configuration.GetConfiguration<T>()!;

    /// <summary>
    /// The trait registered on the grain (DefaultResourceContext.RegisterTrait), called in place;
    /// null when the resource's controller registered none of type T.
    /// </summary>
    public T GetResourceTrait<T>() where T : class, IResourceTrait => grainContext.GetComponent<T>()!;
}
