/*
 * Tests the alert manager grain and the broadcast streams against the cluster shared by the whole
 * test collection; each test calls cluster.SignIn before any grain call. The first test subscribes
 * to the alert stream's queue, dispatches three alerts, then dequeues and deserializes them. It
 * then follows the stored alerts through acknowledgement and deletion. The second test starts two
 * readers on a fresh broadcast stream and publishes probes until both have seen one. It then
 * publishes three messages and waits for both readers to collect them all.
 */
using Microsoft.Extensions.DependencyInjection;
using Orleans.Concurrency;
using Orleans.Runtime;
using Orleans.Serialization;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Events;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Tests.Host;

namespace Pritador.Tests.Api;

/// <summary>
/// IAlertManagerGrain and the broadcast streams (IBroadcastStreamGrain) that carry its alerts and
/// every other event stream to clients.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class AlertTests(ClusterFixture cluster)
{
    /// <summary>
    /// The fixed Guid.Empty key makes every test in the collection reach the same alert manager, so
    /// its index can hold alerts from other tests.
    /// </summary>
    private IAlertManagerGrain Alerts => cluster.Grains.GetGrain<IAlertManagerGrain>(Guid.Empty);

    [Fact]
    public async Task DispatchedAlert_IsPublishedAndStored_IndexedUntilAcknowledged_AndDeletedByCutoff()
    {
        cluster.SignIn();
        // The queue grain is keyed by the string form of the broadcast stream id for the alert
        // namespace, which is where the dispatched alerts are read from below.
        var queue = cluster.Grains.GetGrain<IBroadcastStreamGrain>(BroadcastStreamId.Create(Constants.AlertNamespace, Guid.Empty).ToString());
        var subscription = Guid.NewGuid();
        // The subscription is made before the first dispatch, and its id is what the dequeues
        // below run under.
        await queue.SubscribeAsync(subscription);

        // Only the first alert sets message, severity and metadata; the other two keep the
        // builder's defaults and differ only by title.
        var first = new AlertBuilder().Title("first").Message("one").Severity(AlertSeverity.Warning).Metadata("k", "v").Build();
        var second = new AlertBuilder().Title("second").Build();
        var third = new AlertBuilder().Title("third").Build();
        foreach (var alert in new[] { first, second, third })
        {
            // AsImmutable wraps the alert in Orleans' Immutable<T>, which lets serialization skip
            // the defensive copy.
            await Alerts.DispatchAsync(alert.AsImmutable());
        }

        // Each alert was published on the alert stream.
        RequestContext.Set("SubscriptionId", subscription);
        var serializer = cluster.Client.ServiceProvider.GetRequiredService<Serializer>();
        var published = new List<Alert>();
        for (var i = 0; i < 3; i++)
        {
            // The SubscriptionId placed in the RequestContext above flows with this call; exactly
            // three reads are made, one per dispatched alert.
            var message = await queue.DequeueAsync(default);
            // Each read must be a payload, whose Data is an AlertDispatchEvent serialized with the
            // client's Orleans Serializer.
            Assert.Equal(BroadcastMessageResult.Payload, message.Result);
            published.Add(serializer.Deserialize<AlertDispatchEvent>(message.Data).Alert);
        }

        // Unsubscribing before the checks drops the subscription even when an assertion below
        // fails.
        await queue.UnsubscribeAsync(subscription);
        var ids = new[] { first.Id, second.Id, third.Id };
        // Sorting both id lists makes the check independent of the order of delivery.
        Assert.Equal(ids.Order(), published.Select(x => x.Id).Order());
        Assert.Equal(("first", "one"), published.Where(x => x.Id == first.Id).Select(x => (x.Title, x.Message)).Single());

        var stored = (await Alerts.GetAlertAsync(first.Id)).Value;
        // A freshly dispatched alert is Open, has no acknowledgement date and keeps the severity,
        // title and message it was built with.
        Assert.Equal((AlertStatus.Open, AlertSeverity.Warning, "first", "one", (DateTime?)null),
            (stored.Status, stored.Severity, stored.Title, stored.Message, stored.DateAcknowledged));
        // Subset only requires these three ids to be in the shared index, whatever else it holds.
        Assert.Subset(new HashSet<Guid>((await Alerts.GetIndexAsync(null)).Value.Alerts.Select(x => x.Id)), new HashSet<Guid>(ids));

        // Acknowledging one alert sets its status and date and drops it from the index while the
        // others stay.
        await Alerts.AcknowledgeAsync([first.Id]);
        stored = (await Alerts.GetAlertAsync(first.Id)).Value;
        Assert.Equal(AlertStatus.Acknowledged, stored.Status);
        Assert.NotNull(stored.DateAcknowledged);
        var index = (await Alerts.GetIndexAsync(null)).Value.Alerts.Select(x => x.Id).ToArray();
        Assert.DoesNotContain(first.Id, index);
        Assert.Contains(second.Id, index);

        // With the current time as cutoff the other two are acknowledged too; the third can still
        // be fetched, so acknowledged alerts stay stored.
        await Alerts.AcknowledgeAllAsync(DateTime.UtcNow);
        Assert.DoesNotContain((await Alerts.GetIndexAsync(null)).Value.Alerts, x => ids.Contains(x.Id));
        Assert.Equal(AlertStatus.Acknowledged, (await Alerts.GetAlertAsync(third.Id)).Value.Status);

        // With a cutoff one second after now, the second alert is deleted, and fetching it then
        // throws an exception of any type.
        await Alerts.DeleteAlertsAsync(DateTime.UtcNow.AddSeconds(1));
        await Assert.ThrowsAnyAsync<Exception>(() => Alerts.GetAlertAsync(second.Id));
    }

    [Fact]
    public async Task BroadcastStream_DeliversEachPublishedMessageToEverySubscriber()
    {
        cluster.SignIn();
        // A new Guid gives a stream that no other test publishes on.
        var stream = cluster.Client.GetStream<string>(BroadcastStreamId.Create("tests", Guid.NewGuid()));
        // This one token bounds both the probe loop and the two readers.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        string[] expected = ["one", "two", "three"];
        // One set per subscriber; being sets, repeated probes count once.
        var received = new[] { new HashSet<string>(), new HashSet<string>() };

        // Each reader keeps its own subscription and stops once its set holds all three expected
        // messages; probes land in the set as well.
        async Task ReadAsync(HashSet<string> into)
        {
            await foreach (var message in stream.SubscribeAsync(timeout.Token))
            {
                // The lock is needed because the loop below reads Count from another thread.
                lock (into) into.Add(message);
                if (expected.All(into.Contains)) break;
            }
        }

        var readers = received.Select(x => Task.Run(() => ReadAsync(x))).ToArray();

        // Both subscriptions are in place once a probe has reached each of them.
        while (received.Any(x => { lock (x) return x.Count == 0; }))
        {
            // Fails the test if the subscriptions are not both reached within the 30 seconds.
            timeout.Token.ThrowIfCancellationRequested();
            // A probe is sent again every 100 ms, since an earlier one may have gone out before a
            // reader had subscribed.
            await stream.PublishAsync("probe");
            await Task.Delay(100);
        }

        foreach (var message in expected)
        {
            await stream.PublishAsync(message);
        }

        // Publishing is one-way, so the order of arrival is not fixed.
        await Task.WhenAll(readers);
        // Each set holds the three messages plus a single probe, however many probes were sent,
        // sorted here as one, probe, three, two.
        Assert.All(received, x => Assert.Equal(["one", "probe", "three", "two"], x.Order()));
    }
}
