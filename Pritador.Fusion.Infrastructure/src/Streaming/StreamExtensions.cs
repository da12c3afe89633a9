/*
 * Builds broadcast streams from three contexts: a cluster client, a running grain, or a resource
 * stream context. In each case it gathers the grain factory and Orleans serializer that the stream
 * needs.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;

using Microsoft.Extensions.DependencyInjection;

using Orleans;
using Orleans.Runtime;

namespace Pritador.Fusion.Infrastructure.Streaming;

public static class StreamExtensions
{
    public static IBroadcastStream<T> GetStream<T>(this IClusterClient client, BroadcastStreamId streamId)
    {
        var serializer = client.ServiceProvider.GetRequiredService<Orleans.Serialization.Serializer>();
        // The cluster client itself serves as the grain factory.
        return new BroadcastStream<T>(client, serializer, streamId);
    }

    public static IBroadcastStream<T> GetStream<T>(this IGrainBase grain, BroadcastStreamId streamId)
    {
        // Both services are resolved from the grain activation's service provider, and
        // GetRequiredService throws if either one is not registered.
        var services = grain.GrainContext.ActivationServices;
        var grainFactory = services.GetRequiredService<IGrainFactory>();
        var serializer = services.GetRequiredService<Orleans.Serialization.Serializer>();
        return new BroadcastStream<T>(grainFactory, serializer, streamId);
    }

    public static IBroadcastStream<T> GetStream<T>(this IResourceStreamContext resourceStreamContext, BroadcastStreamId streamId)
    {
        return new BroadcastStream<T>(resourceStreamContext.GrainFactory, resourceStreamContext.Serializer, streamId);
    }
}
