/*
 * Tests dashboards end to end through the cluster's grains. A store grain keyed by Guid.Empty
 * holds the dashboard rows. A grain per dashboard, keyed by the dashboard's id, updates, copies
 * and deletes it, caches data sources and starts or stops its pipeline. Each test signs in first,
 * creates its dashboard through the store, and often attaches a Viewer. The Viewer subscribes to
 * the dashboard's broadcast stream grain and long-polls it, so assertions run on the events a
 * client would actually receive. Viewers are disposed with await using, which unsubscribes them.
 */
using Apache.Arrow;
using Microsoft.Extensions.DependencyInjection;
using Orleans.Concurrency;
using Orleans.Runtime;
using Orleans.Serialization;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Tests.Host;

namespace Pritador.Tests.Api;

/// <summary>
/// Dashboards through the grains a client calls: the store, each dashboard's grain, the data
/// sources it publishes on its broadcast stream, and the pipeline it starts and stops.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class DashboardTests(ClusterFixture cluster)
{
    /// <summary>
    /// Builds a dashboard with a chart widget and a text widget. The chart's id is written twice:
    /// once as the widget's Id and once into the dashboard configuration under
    /// "layouts:0:widgets:0:refId". The copy test uses this to check that the reference is
    /// rewritten when the widget gets a new id. pipelineId defaults to Guid.Empty.
    /// </summary>
    internal static Dashboard NewDashboard(string name, Guid pipelineId = default)
    {
        // Generated once because the same value must appear both in the configuration key and as
        // the widget's Id.
        var widgetId = Guid.NewGuid();
        return new Dashboard
        {
            Id = Guid.NewGuid(),
            Name = name,
            Description = name + " description",
            PipelineId = pipelineId,
            Configuration = new Dictionary<string, string> { ["theme"] = "dark", ["layouts:0:widgets:0:refId"] = widgetId.ToString() },
            Widgets =
            [
                new Widget
                {
                    // The layout uses four distinct numbers (1, 2, 3, 4), so a copy that swapped
                    // X, Y, Width or Height would fail the tuple check in the copy test.
                    Id = widgetId, Kind = "chart/line", Title = "Level",
                    Configuration = new Dictionary<string, string> { ["source"] = "level", ["color"] = "red" },
                    Layouts = [new Layout { Id = Guid.NewGuid(), Breakpoint = "lg", X = 1, Y = 2, Width = 3, Height = 4 }]
                },
                new Widget { Id = Guid.NewGuid(), Kind = "text", Title = "Note", Configuration = new Dictionary<string, string> { ["text"] = "hi" } }
            ]
        };
    }

    /// <summary>A pipeline a client stores: a dataset repeated by a timer into the dashboard output operator.</summary>
    internal static PipelineTopology FeedPipeline(string name, Guid dashboardId, int count = 0, Guid id = default)
    {
        // The dataset emits one row with an Int32 column "Level" holding 42. The timer re-emits it
        // every 100 ms into the dashboard output operator, which publishes it under the name
        // "level" to the dashboard given by dashboardId.
        Guid data = Guid.NewGuid(), timer = Guid.NewGuid(), output = Guid.NewGuid();
        // A default id is replaced by a fresh Guid, so callers get a distinct pipeline unless they
        // pass one. Count is passed to the timer as given.
        return new PipelineTopology.Builder().Id(id == default ? Guid.NewGuid() : id).Metadata("name", name).EntryPoint(data)
            .WithOperator(o => o.Id(data).Kind("std/dataset").Configure("Columns:0:Name", "Level")
                .Configure("Columns:0:ArrowTypeId", "Int32").Configure("Columns:0:Values:0", "42"))
            .WithOperator(o => o.Id(timer).Kind("std/timer").Configure("IntervalMilliseconds", 100).Configure("Count", count))
            .WithOperator(o => o.Id(output).Kind("std/dashboard/output").Configure("Name", "level").Configure("DashboardId", dashboardId))
            .WithPipe(p => p.Source(data).Sink(timer).Selector(0))
            .WithPipe(p => p.Source(timer).Sink(output))
            .Build();
    }

    /// <summary>
    /// The store must create the row before the dashboard grain is used, because that grain
    /// activates from what was stored.
    /// </summary>
    private async Task<IDashboardGrain> CreateAsync(Dashboard dashboard)
    {
        await cluster.Grains.GetGrain<IDashboardStoreGrain>(Guid.Empty).CreateAsync(dashboard);
        return cluster.Grains.GetGrain<IDashboardGrain>(dashboard.Id);
    }

    [Fact]
    public async Task Dashboard_CreatedListedUpdatedCopiedAndDeleted()
    {
        cluster.SignIn();
        var store = cluster.Grains.GetGrain<IDashboardStoreGrain>(Guid.Empty);
        var dashboard = NewDashboard("plant");
        var grain = await CreateAsync(dashboard);

        // Dashboards from other tests in the shared cluster are listed too, so the check filters
        // by this dashboard's id.
        var item = (await store.GetAllAsync()).Items.Single(x => x.Id == dashboard.Id);
        Assert.Equal(("plant", "plant description"), (item.Name, item.Description));

        // The store keeps only the dashboard's row; widgets and configuration come with an update.
        var pipelineId = Guid.NewGuid();
        dashboard.Name = "plant A";
        dashboard.PipelineId = pipelineId;
        // AsImmutable wraps the dashboard in Orleans' Immutable so the runtime does not deep-copy
        // it on the call. The row is updated in place under the same id.
        await grain.UpdateAsync(dashboard.AsImmutable());
        Assert.Equal("plant A", (await store.GetAllAsync()).Items.Single(x => x.Id == dashboard.Id).Name);

        // A copy is a new grain, activated from what was stored: all of it comes back under new ids.
        var copyId = await grain.CopyAsync(default);
        var copy = (await cluster.Grains.GetGrain<IDashboardGrain>(copyId).GetAsync(default)).Value;
        // The copy still carries pipelineId, which proves the earlier UpdateAsync reached storage
        // and was not only held in memory by the original grain.
        Assert.Equal(("plant A (copy)", "plant description", pipelineId), (copy.Name, copy.Description, copy.PipelineId));
        Assert.Equal("dark", copy.Configuration["theme"]);
        Assert.Equal(new[] { "Level", "Note" }, copy.Widgets.Select(x => x.Title).Order());
        // No widget in the copy may keep an id from the original; every widget is reissued.
        Assert.DoesNotContain(copy.Widgets, w => dashboard.Widgets.Any(x => x.Id == w.Id));
        var chart = copy.Widgets.Single(x => x.Kind == "chart/line");
        Assert.Equal(("level", "red"), (chart.Configuration["source"], chart.Configuration["color"]));
        var layout = Assert.Single(chart.Layouts);
        Assert.Equal(("lg", 1, 2, 3, 4), (layout.Breakpoint, layout.X, layout.Y, layout.Width, layout.Height));
        // The layout's reference to its widget follows the widget's new id.
        Assert.Equal(chart.Id.ToString(), copy.Configuration["layouts:0:widgets:0:refId"]);

        // Deleting the original leaves the copy listed, so the two rows are independent.
        await grain.DeleteAsync();
        var ids = (await store.GetAllAsync()).Items.Select(x => x.Id).ToArray();
        Assert.DoesNotContain(dashboard.Id, ids);
        Assert.Contains(copyId, ids);
    }

    [Fact]
    public async Task DataSource_PublishedOnTheStream_RepublishedFromCache_CacheDeleted()
    {
        cluster.SignIn();
        var dashboard = NewDashboard("live");
        var grain = await CreateAsync(dashboard);
        // The viewer subscribes before the first update; an event published earlier would not be
        // in its queue.
        await using var viewer = await Viewer.SubscribeAsync(cluster, dashboard.Id);
        var pipelineId = Guid.NewGuid();

        // The update returns Ok only while the dashboard holds a licence seat, as the unlicensed
        // test shows. Here the seat comes from creation.
        Assert.Equal(DashboardUpdateStatus.Ok, await grain.UpdateAsync(DataSource("level", pipelineId, 7), default));
        var received = Assert.IsType<DashboardDataSource>(await viewer.NextAsync());
        // Column returns an untyped Arrow array, so it is cast to Int32Array to read row 0.
        Assert.Equal(("level", pipelineId, 7), (received.Name, received.PipelineTopologyId, ((Int32Array)received.RecordBatch.Column("Level")).GetValue(0)));

        // A viewer that joins later asks for everything cached: the last value of each data source.
        Assert.Equal(DashboardUpdateStatus.Ok, await grain.UpdateAsync(DataSource("level", pipelineId, 8), default));
        Assert.Equal(8, ((Int32Array)Assert.IsType<DashboardDataSource>(await viewer.NextAsync()).RecordBatch.Column("Level")).GetValue(0));
        // PublishAllAsync re-sends the cache. The value received is 8, not 7, so the cache keeps
        // only the latest batch per data source name.
        await grain.PublishAllAsync(default);
        Assert.Equal(8, ((Int32Array)Assert.IsType<DashboardDataSource>(await viewer.NextAsync()).RecordBatch.Column("Level")).GetValue(0));

        // Deleting the cache tells viewers which data sources were dropped; unknown names tell nothing.
        await grain.DeleteCacheAsync(["level", "unknown"], default);
        // Only one delete event arrives, for "level"; the name "unknown" was never cached and
        // produces nothing.
        var deleted = Assert.IsType<DashboardDataSourceDelete>(await viewer.NextAsync());
        Assert.Equal(("level", pipelineId), (deleted.Name, deleted.PipelineTopologyId));
        // With the cache now empty, this publishes nothing. The next event the viewer reads must
        // therefore be the "other" data source; a stale "level" entry would be read first and fail
        // the name check.
        await grain.PublishAllAsync(default);
        await grain.UpdateAsync(DataSource("other", pipelineId, 9), default);
        Assert.Equal("other", Assert.IsType<DashboardDataSource>(await viewer.NextAsync()).Name);
    }

    [Fact]
    public async Task DataSource_ForAnUnlicensedDashboard_IsDropped()
    {
        cluster.SignIn();
        var dashboard = NewDashboard("unlicensed");
        var grain = await CreateAsync(dashboard);
        await using var viewer = await Viewer.SubscribeAsync(cluster, dashboard.Id);
        var license = cluster.Grains.GetGrain<ILicenseGrain>(Guid.Empty);

        // In demo mode every created dashboard holds a seat; without one its values are dropped.
        Assert.Contains(dashboard.Id, (await license.GetAllocationsAsync()).Allocations);
        // Removing the seat makes the next update return LimitReached.
        await license.RemoveAllocationAsync(dashboard.Id);
        Assert.Equal(DashboardUpdateStatus.LimitReached, await grain.UpdateAsync(DataSource("level", Guid.Empty, 1), default));
        // If the refused value (1) had been cached, this would publish it and the first event read
        // below would be 1 instead of 2.
        await grain.PublishAllAsync(default);

        await license.AddAllocationAsync(new LicenseAllocation { EntityId = dashboard.Id, EntityType = LicenseConstants.DashboardKind });
        Assert.Equal(DashboardUpdateStatus.Ok, await grain.UpdateAsync(DataSource("level", Guid.Empty, 2), default));
        var first = Assert.IsType<DashboardDataSource>(await viewer.NextAsync());
        Assert.Equal(2, ((Int32Array)first.RecordBatch.Column("Level")).GetValue(0));
    }

    [Fact]
    public async Task Pipeline_StartedByTheDashboard_FeedsIt_StopCancelsIt()
    {
        cluster.SignIn();
        var dashboard = NewDashboard("fed");
        // The pipeline sends its output to this dashboard's id. It is stored before the dashboard,
        // whose PipelineId points at it.
        var pipeline = FeedPipeline("dashboard feed", dashboard.Id);
        dashboard.PipelineId = pipeline.Id;
        await cluster.Grains.GetGrain<IPipelineStoreGrain>(Guid.Empty).AddAsync(pipeline, default);
        var grain = await CreateAsync(dashboard);
        await using var viewer = await Viewer.SubscribeAsync(cluster, dashboard.Id);

        // The grain activates from the stored dashboard, so its pipeline id was stored and read back.
        await grain.StartAsync(default);
        // The first event carries 42 from the pipeline's dataset operator, under the output
        // operator's name "level" and the pipeline's id.
        var received = Assert.IsType<DashboardDataSource>(await viewer.NextAsync());
        Assert.Equal(("level", pipeline.Id, 42), (received.Name, received.PipelineTopologyId, ((Int32Array)received.RecordBatch.Column("Level")).GetValue(0)));

        var supervisor = cluster.Grains.GetGrain<IPipelineSupervisorGrain>(Guid.Empty);
        // The supervisor lists active jobs across the cluster; the job started by this dashboard
        // is found by its pipeline id.
        var job = cluster.Grains.GetGrain<IPipelineJobGrain>((await supervisor.GetActiveJobsAsync(default)).Single(x => x.PipelineId == pipeline.Id).Id);
        Assert.Equal(PipelineJobStatus.Running, (await job.GetAsync()).Status);
        await grain.StopAsync(default);
        // StopAsync on the dashboard must end the job it started with Cancelled status, not leave
        // it running.
        Assert.Equal(PipelineJobStatus.Cancelled, await Network.HostRuns.FinishedAsync(job));
    }

    /// <summary>
    /// A one-row record batch with a non-nullable Int32 column "Level" holding value. It is paired
    /// with the data source name, the pipeline id, a new Guid and the current UTC time.
    /// </summary>
    private static DashboardDataSource DataSource(string name, Guid pipelineId, int value) => new(
        new RecordBatch.Builder().Append("Level", false, c => c.Int32(a => a.Append(value))).Build(),
        name, pipelineId, Guid.NewGuid(), DateTime.UtcNow);

    /// <summary>
    /// A viewer of a dashboard's broadcast stream, as a client reads it: subscribed under its own id,
    /// then dequeuing (long polls that may end with a heartbeat) until a payload comes.
    /// </summary>
    private sealed class Viewer : IAsyncDisposable
    {
        /// <summary>
        /// A fresh subscription id per viewer, so two viewers of the same dashboard keep separate
        /// queues.
        /// </summary>
        private readonly Guid _id = Guid.NewGuid();
        private readonly IBroadcastStreamGrain _queue;
        private readonly Serializer _serializer;

        private Viewer(ClusterFixture cluster, Guid dashboardId)
        {
            // The stream grain is keyed by the string form of the dashboard-namespace stream id
            // for this dashboard. The dashboard grain publishes on that same stream.
            _queue = cluster.Grains.GetGrain<IBroadcastStreamGrain>(BroadcastStreamId.Create(Constants.DashboardNamespace, dashboardId).ToString());
            // The client's Orleans serializer decodes the payload bytes back into DashboardEvent
            // values.
            _serializer = cluster.Client.ServiceProvider.GetRequiredService<Serializer>();
        }

        /// <summary>
        /// A factory rather than a constructor, because subscribing is an async grain call that
        /// must finish before any dequeue.
        /// </summary>
        public static async Task<Viewer> SubscribeAsync(ClusterFixture cluster, Guid dashboardId)
        {
            var viewer = new Viewer(cluster, dashboardId);
            await viewer._queue.SubscribeAsync(viewer._id);
            return viewer;
        }

        public async Task<DashboardEvent> NextAsync()
        {
            // The subscription id travels in the Orleans RequestContext with the DequeueAsync call
            // rather than as an argument. It is set on each call, on the current async flow.
            RequestContext.Set("SubscriptionId", _id);
            // One 20-second budget covers all polls of this call. If no payload comes, the
            // cancelled token ends the wait and the test fails rather than hanging.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            while (true)
            {
                var message = await _queue.DequeueAsync(timeout.Token);
                // Any other result, such as a heartbeat ending a long poll, is skipped and the
                // loop polls again.
                if (message.Result == BroadcastMessageResult.Payload)
                {
                    return _serializer.Deserialize<DashboardEvent>(message.Data);
                }
            }
        }

        public async ValueTask DisposeAsync() => await _queue.UnsubscribeAsync(_id);
    }
}
