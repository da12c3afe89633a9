/*
 * Wraps a broadcast grain as a typed publish/subscribe stream, with the grain keyed by the stream
 * id's text form. Publishing serializes the message with the Orleans serializer and hands the
 * bytes to the grain. Subscribing first registers a fresh subscription id, then dequeues in a loop
 * and yields deserialized payloads until cancellation, and unsubscribes when enumeration ends.
 */
using System.Runtime.CompilerServices;

using Orleans;
using Orleans.Runtime;

namespace Pritador.Fusion.Infrastructure.Streaming;

public sealed class BroadcastStream<T> : IBroadcastStream<T>
{
    private readonly Orleans.Serialization.Serializer serializer;
    private readonly BroadcastStreamId streamId;
    public BroadcastStream(IGrainFactory grainFactory, Orleans.Serialization.Serializer serializer, BroadcastStreamId streamId)
    {
        this.serializer = serializer;
        this.streamId = streamId;
        // The grain key is "Namespace:Id", so every stream built with an equal id talks to the
        // same grain.
        Queue = grainFactory.GetGrain<IBroadcastStreamGrain>(this.streamId.ToString());
    }

    public BroadcastStreamId StreamId => streamId;
    private IBroadcastStreamGrain Queue { get; }

    public async IAsyncEnumerable<T> SubscribeAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // State
        var subscriptionId = Guid.NewGuid();

        // The finally block runs when the loop exits on cancellation, when the consumer disposes
        // the enumerator early, or when an exception escapes, so the subscription is removed in
        // each case.
        try
        {
            // Subscribe
            await Queue.SubscribeAsync(subscriptionId);

            // Read
            while (!cancellationToken.IsCancellationRequested)
            {
                // Dequeue
                RequestContext.Set("SubscriptionId", subscriptionId);
                // The subscription id is put into RequestContext right before every dequeue, so
                // that call carries it to the grain.
                var message = await Queue.DequeueAsync(cancellationToken);
                // Messages whose result is not Payload are skipped, and payloads that deserialize
                // to null are not yielded.
                if (message.Result == BroadcastMessageResult.Payload)
                {
                    var result = this.serializer.Deserialize<T>(message.Data);
                    if (result is not null)
                    {
                        yield return result;
                    }
                }
            }
        }
        finally
        {
            // Unsubscribe
            await Queue.UnsubscribeAsync(subscriptionId);
        }
    }

    public async ValueTask PublishAsync(T message)
    {
        var data = serializer.SerializeToArray(message);
        await Queue.PublishAsync(BroadcastMessage.Payload(data));
    }
}
