using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Orleans;
using Orleans.Concurrency;
using Orleans.Configuration;
using Orleans.Runtime;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Streaming;
using Cancellation = System.Threading.CancellationToken;

namespace Pritador.Fusion.Service.Grains;

#pragma warning disable CS9107

/// <summary>
/// The grain stays activated regardless of idle time and lets calls interleave, so state can change
/// between awaits; each update replaces the immutable dictionary so an in-progress enumeration
/// keeps its snapshot.
/// </summary>
[KeepAlive]
[Reentrant]
public class BroadcastStreamGrain(
    TimeProvider timeProvider,
    IOptions<MessagingOptions> messagingOptions,
    ILogger<BroadcastStreamGrain> logger
) : Grain, IBroadcastStreamGrain, IDisposable
{
    /// <summary>
    /// Per-subscriber queue bound; once full, PublishAsync waits for that subscriber instead of
    /// dropping items.
    /// </summary>
    private const int DefaultQueueCapacity = 200;

    private const int DefaultPruneInterval = 30;

    private IGrainTimer? PruneTimer { get; set; }

    private string StreamId => this.GetPrimaryKeyString();

    private ImmutableDictionary<Guid, BroadcastSubscription> Subscriptions { get; set; } =
        ImmutableDictionary<Guid, BroadcastSubscription>.Empty;

    public override Task OnActivateAsync(Cancellation cancellationToken)
    {
        // Value is in minutes, so 30 means the first prune runs 30 minutes after activation and
        // then every 30 minutes.
        TimeSpan period = TimeSpan.FromMinutes(DefaultPruneInterval);
        TimeSpan dueTime = period;
        // KeepAlive false means the timer alone does not keep the grain active; Interleave lets
        // pruning run alongside pending dequeues.
        GrainTimerCreationOptions options = new()
        {
            Period = period, DueTime = dueTime, Interleave = true, KeepAlive = false
        };
        PruneTimer = this.RegisterGrainTimer(Prune, options);

        return Task.CompletedTask;
    }

    private Task Prune()
    {
        // Removing entries while iterating is fine because the loop walks the snapshot taken at
        // its start.
        foreach ((Guid subscriptionId, BroadcastSubscription subscription) in Subscriptions)
        {
            TimeSpan silence = timeProvider.GetUtcNow().UtcDateTime - subscription.LastReceivedTime;
            // Exceeds the dequeue heartbeat window: a subscriber that has not called DequeueAsync
            // within the full response timeout counts as expired.
            TimeSpan tooLargeSilence = messagingOptions.Value.ResponseTimeout;

            bool isSilenceTooLarge = silence >= tooLargeSilence;
            if (isSilenceTooLarge)
            {
                logger.LogInformation(
                    "Automatically unsubscribing expired broadcast stream <{StreamId}> subscription <{SubscriptionId}>",
                    StreamId,
                    subscriptionId
                );
                Unsubscribe(subscriptionId);
            }
        }

        return Task.CompletedTask;
    }

    public Task SubscribeAsync(Guid id)
    {
        BoundedChannelOptions channelOptions = new(DefaultQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false,
            SingleReader = false,
            SingleWriter = false
        };
        Channel<ArraySegment<byte>> channel = Channel.CreateBounded<ArraySegment<byte>>(channelOptions);
        DateTime utcNow = timeProvider.GetUtcNow().UtcDateTime;
        CancellationTokenSource cancellationTokenSource = new();
        BroadcastSubscription subscription = new(channel, cancellationTokenSource, utcNow);

        Subscriptions = Subscriptions.Add(id, subscription);
        logger.LogTrace("Subscriber <{SubscriptionId}> subscribed to <{StreamId}>", id, StreamId);

        return Task.CompletedTask;
    }

    public Task UnsubscribeAsync(Guid key)
    {
        Unsubscribe(key);

        return Task.CompletedTask;
    }

    private void Unsubscribe(Guid key)
    {
        if (!Subscriptions.TryGetValue(key, out BroadcastSubscription subscription))
        {
            // Unsubscribing should be an idempotent and safe operation if the prune timer
            // already removed the subscription, or the client explicitly is telling the grain a little too
            // late, that it is no longer expecting subscription messages.
            return;
        }

        // Cancelling first wakes any pending write or read on this subscription before the channel
        // is completed and the source disposed.
        subscription.CancellationTokenSource.Cancel();
        subscription.Dispose();

        Subscriptions = Subscriptions.Remove(key);
        logger.LogTrace("Subscriber <{SubscriptionId}> unsubscribed from <{StreamId}>", key, StreamId);

        // With no subscribers left, the grain deactivates once idle, which ends the KeepAlive
        // hold.
        if (Subscriptions.IsEmpty)
        {
            DeactivateOnIdle();
        }
    }

    public async Task PublishAsync(BroadcastMessage message)
    {
        try
        {
            await Task.WhenAll(
                Subscriptions.Values.Select(async subscription =>
                {
                    // Waits while this subscriber's queue is full, so one slow reader delays
                    // completion of the whole publish.
                    await subscription.Channel.Writer.WriteAsync(message.Data, subscription.CancellationTokenSource.Token);

                    // Example: 180 queued items out of 200 gives 0.90, the first count that logs.
                    float fillRatio = subscription.Channel.Reader.Count / (float)DefaultQueueCapacity;
                    if (fillRatio >= 0.90d)
                    {
                        logger.LogTrace(
                            "Broadcast stream <{StreamId}> is almost full ({Ratio}%)",
                            StreamId,
                            MathF.Round(fillRatio * 100, 2)
                        );
                    }
                })
            );
        }
        catch (OperationCanceledException)
        {
            // When subscriptions are cancelled through the Unsubscribe operation
            // it could easily race any lagging publish operations, hence cancellation exceptions are expected.
        }
    }

    // This _cannot_ be one-way to guarantee message processing order.
    // Cancellable by the client to passively trigger on explicit unsubscribe events.
    [AuthorizeAttribute]
    public async Task<BroadcastMessage> DequeueAsync(Cancellation cancellationToken)
    {
        // The subscription id arrives through the request context, not as a parameter.
        Guid? subscriptionId = (Guid?)RequestContext.Get("SubscriptionId");
        if (!Subscriptions.TryGetValue(subscriptionId.Value, out var subscription))
        {
            logger.LogWarning("Attempt to dequeue from <{StreamId}> with no subscription", StreamId);
            throw new InvalidOperationException("No subscription");
        }

        // A record struct is stored by value, so the timestamp only sticks by writing a new copy
        // back into the dictionary.
        Subscriptions = Subscriptions.SetItem(
            subscriptionId.Value,
            subscription with { LastReceivedTime = timeProvider.GetUtcNow().UtcDateTime }
        );

        using CancellationTokenSource combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            subscription.CancellationTokenSource.Token
        );

        // The combined token source may have a cancellation requested by the client through marking the
        // subscription as cancelled in Unsubscribe, or explicitly client-cancelling the DequeueAsync call.
        // It is cancelled after half the ResponseTimeout deliberately, because if nothing happens in the
        // channel, we need to send a heartbeat as a response before the call times out.
        combinedTokenSource.CancelAfter(messagingOptions.Value.ResponseTimeout * 0.5d);
        try
        {
            ArraySegment<byte> element = await subscription.Channel.Reader.ReadAsync(combinedTokenSource.Token);

            // The message wraps the segment as read, with no copy made here.
            return BroadcastMessage.Payload(element);
        }
        catch (OperationCanceledException)
        {
            logger.LogTrace("Heartbeat from broadcast stream <{StreamId}> due to inactivity", StreamId);

            // A heartbeat covers every cancellation: client cancel, unsubscribe, or the
            // half-timeout limit.
            return BroadcastMessage.Heartbeat();
        }
    }

    public void Dispose()
    {
        PruneTimer?.Dispose();

        // Subscriptions still present at disposal have their channels completed and token sources
        // disposed without being cancelled first.
        foreach ((Guid _, BroadcastSubscription subscription) in Subscriptions)
        {
            subscription.Dispose();
        }
    }

    private readonly record struct BroadcastSubscription(
        Channel<ArraySegment<byte>> Channel,
        CancellationTokenSource CancellationTokenSource,
        DateTime LastReceivedTime
    )
        : IDisposable
    {
        public void Dispose()
        {
            Channel.Writer.TryComplete();
            CancellationTokenSource.Dispose();
        }
    }
}
