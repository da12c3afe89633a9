/*
 * Contract for a typed broadcast stream. Subscribers consume messages as an async sequence bound
 * to a cancellation token, and PublishAsync sends one message.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pritador.Fusion.Infrastructure.Streaming;

public interface IBroadcastStream<T>
{
    BroadcastStreamId StreamId { get; }

    IAsyncEnumerable<T> SubscribeAsync(CancellationToken cancellationToken);

    ValueTask PublishAsync(T message);
}
