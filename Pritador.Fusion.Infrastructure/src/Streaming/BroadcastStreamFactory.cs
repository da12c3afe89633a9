/*
 * Creates BroadcastStream instances that reuse the grain factory and serializer injected into this
 * factory. Each call returns a new wrapper, while streams with equal ids still reach one grain.
 */
using Orleans;
using Orleans.Serialization;

namespace Pritador.Fusion.Infrastructure.Streaming;

public class BroadcastStreamFactory : IBroadcastStreamFactory
{
    private readonly IGrainFactory _grainFactory;
    private readonly Serializer _serializer;

    public BroadcastStreamFactory(IGrainFactory grainFactory, Serializer serializer)
    {
        _grainFactory = grainFactory;
        _serializer = serializer;
    }

    public BroadcastStream<T> GetStream<T>(BroadcastStreamId streamId)
    {
        return new BroadcastStream<T>(_grainFactory, _serializer, streamId);
    }
}
