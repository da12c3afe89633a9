/*
 * Contract that returns the concrete BroadcastStream<T>, not the interface, for a given stream id.
 */
namespace Pritador.Fusion.Infrastructure.Streaming;

public interface IBroadcastStreamFactory
{
    BroadcastStream<T> GetStream<T>(BroadcastStreamId streamId);
}
