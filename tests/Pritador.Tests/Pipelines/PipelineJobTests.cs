/*
 * Runs pipeline jobs end to end through the shared cluster fixture, from the supervisor that
 * starts them to the job grain that runs the standard module's operators. Each test signs in
 * first, builds a chain of operators with PipelineRun.Chain and either runs it to a finished
 * status or starts it and drives it while it runs. The tests cover a completed run and the
 * deletion of its alerts and history, an operator that fails to initialize, a job whose pipeline
 * is missing, a live job's memory, event stream, cancellation and deletion, and a debug run
 * stepped through breakpoints. All of them share one supervisor grain, keyed by Guid.Empty.
 */
using System.Threading.Channels;
using Apache.Arrow;
using Microsoft.Extensions.DependencyInjection;
using Orleans.Runtime;
using Orleans.Serialization;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Tests.Host;

namespace Pritador.Tests.Pipelines;

/// <summary>
/// Pipeline jobs through the real host: the supervisor starts them, PipelineJobGrain runs them over
/// the standard module's operators.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class PipelineJobTests(ClusterFixture cluster)
{
    /// <summary>
    /// Keyed by Guid.Empty, so every test addresses the same supervisor activation.
    /// </summary>
    private IPipelineSupervisorGrain Supervisor => cluster.Grains.GetGrain<IPipelineSupervisorGrain>(Guid.Empty);

    /// <summary>
    /// Flat configuration keys with ":" paths, which bind to the first element of the operator's
    /// Columns list: one Int32 column named "value" that holds the given text.
    /// </summary>
    private static Dictionary<string, string> Literal(string value) => new()
    {
        ["Columns:0:Name"] = "value", ["Columns:0:Value"] = value, ["Columns:0:ArrowTypeId"] = "Int32"
    };

    /// <summary>
    /// The "warn" level is what makes the log operator's output arrive as a Warning alert in the
    /// first test.
    /// </summary>
    private static Dictionary<string, string> Log(string template) => new() { ["Level"] = "warn", ["Template"] = template };

    [Fact]
    public async Task TwoOperators_RunToCompletion_OutputReachesTheNext_HistoryAndAlertsDeleted()
    {
        cluster.SignIn();

        // The literal emits 42 in column "value", and the log operator renders input["value"][0]
        // into its template, so the alert's text is "value is 42".
        var (job, alerts) = await cluster.RunAsync(PipelineRun.Chain(
            ("std/literal", Literal("42")),
            ("std/log", Log("value is {{ input[\"value\"][0] }}"))), alerts: 1);

        Assert.Equal(PipelineJobStatus.Completed, job.Status);
        var alert = Assert.Single(alerts);
        Assert.Equal((PipelineAlertSeverity.Warning, "value is 42"), (alert.Severity, alert.Message));

        // The maintenance calls drop what is older than the cutoff.
        var jobGrain = cluster.Grains.GetGrain<IPipelineJobGrain>(job.Id);
        // A cutoff one day in the past is older than the alert just raised, so the alert stays;
        // the cutoff one minute ahead is newer, so the second call removes it.
        await Supervisor.DeleteJobAlertsAsync(DateTime.UtcNow.AddDays(-1));
        Assert.Single(await jobGrain.GetAlertsAsync());
        await Supervisor.DeleteJobAlertsAsync(DateTime.UtcNow.AddMinutes(1));
        Assert.Empty(await jobGrain.GetAlertsAsync());

        // Without its stored job, the next activation of the job grain fails.
        await Supervisor.DeleteJobHistoryAsync(DateTime.UtcNow.AddMinutes(1));
        // Record.ExceptionAsync returns null when nothing throws, and then Assert.Contains fails.
        var exception = await Record.ExceptionAsync(async () =>
        {
            // Up to 50 tries, 100 ms apart (about five seconds), because the activation that is
            // already running can keep answering for a while; the loop ends at the first call that
            // throws.
            for (var i = 0; i < 50; i++, await Task.Delay(100))
                await jobGrain.GetAsync();
        });
        Assert.Contains("does not exist", exception?.Message);
    }

    [Fact]
    public async Task FailingOperator_FaultsTheJob_WithAnAlert()
    {
        cluster.SignIn();

        // A literal operator without columns fails to initialize.
        var (job, alerts) = await cluster.RunAsync(PipelineRun.Chain(("std/literal", null), ("std/log", Log("x"))), alerts: 1);

        Assert.Equal(PipelineJobStatus.Faulted, job.Status);
        var alert = Assert.Single(alerts);
        // The error alert carries the id of the job it was raised in.
        Assert.Equal((PipelineAlertSeverity.Error, job.Id), (alert.Severity, alert.JobId));
        var summary = (await cluster.Grains.GetGrain<IPipelineJobGrain>(job.Id).GetAsync()).AlertSummary;
        // AlertSummary counts alerts by severity; the failure shows up as exactly one Error.
        Assert.Equal(1, summary[PipelineAlertSeverity.Error].Count);
    }

    [Fact]
    public async Task JobWhosePipelineIsGone_Faults_WithAPipelineException()
    {
        cluster.SignIn();
        // Both ids are new, so the stored job refers to a pipeline that was never created.
        var job = new PipelineJob(Guid.NewGuid(), Guid.NewGuid());
        // The job is written straight to the repository, bypassing the supervisor, so the grain's
        // ExecuteAsync is the first thing to look for the pipeline.
        await cluster.Services.GetRequiredService<Fusion.Service.Persistence.IPipelineJobRepository>().AddAsync(job);
        var grain = cluster.Grains.GetGrain<IPipelineJobGrain>(job.Id);

        await Assert.ThrowsAsync<Fusion.Infrastructure.Pipeline.PipelineException>(() => grain.ExecuteAsync(new PipelineExecutionOptions()));
        // The Faulted status is still readable after the exception, so the failure is recorded on
        // the job and not only thrown.
        Assert.Equal(PipelineJobStatus.Faulted, (await grain.GetAsync()).Status);
    }

    [Fact]
    public async Task RunningJob_IsActive_WritesItsMemory_CancelStopsIt_DeleteRemovesIt()
    {
        cluster.SignIn();
        // The timer has no count, so the job keeps running and writing "tick" until it is
        // cancelled.
        var job = await cluster.StartAsync(PipelineRun.Chain(
            ("std/timer", new Dictionary<string, string> { ["IntervalMilliseconds"] = "50" }),
            ("std/memory/write", new Dictionary<string, string> { ["Key"] = "tick", ["Value"] = "ticked" })));

        var running = await job.WaitForAsync(x => x.Status == PipelineJobStatus.Running);
        Assert.Contains(await Supervisor.GetActiveJobsAsync(default), x => x.Id == running.Id && x.Status == PipelineJobStatus.Running);

        // Polls for up to 20 seconds for the first timer tick to reach the memory write.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (await job.ReadMemoryAsync("tick") is null && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }

        Assert.Equal("ticked", await job.ReadMemoryAsync("tick"));
        await job.WriteMemoryAsync("client", "value");
        // The snapshot holds both the key the operator wrote and the key the client wrote, so
        // operators and clients share one job memory.
        Assert.Equal(new Dictionary<string, string> { ["tick"] = "ticked", ["client"] = "value" }, (await job.GetMemorySnapshotAsync()).Value);

        // The job's event stream shows each status the cancel passes through.
        var queue = cluster.Grains.GetGrain<IBroadcastStreamGrain>(BroadcastStreamId.Create(Constants.PipelineEventNamespace, running.Id).ToString());
        var subscription = Guid.NewGuid();
        await queue.SubscribeAsync(subscription);
        var cancelled = await job.CancelAsync();
        // The subscription id goes into the Orleans request context, which is carried with the
        // DequeueAsync calls that follow; it is removed afterwards so that later calls from this
        // test do not carry it.
        RequestContext.Set("SubscriptionId", subscription);
        var statuses = new List<PipelineJobStatus>();
        while (statuses.LastOrDefault() != PipelineJobStatus.Cancelled)
        {
            // Each dequeue gets its own 30-second timeout, so a stalled stream fails the test
            // instead of hanging it.
            var message = await queue.DequeueAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            // Messages hold serialized events; only status changes are collected, and any other
            // event type is skipped.
            if (cluster.Client.ServiceProvider.GetRequiredService<Serializer>().Deserialize<PipelineJobEvent>(message.Data) is StatusChangedPipelineJobEvent changed)
                statuses.Add(changed.Status);
        }

        RequestContext.Remove("SubscriptionId");
        Assert.Equal([PipelineJobStatus.Cancelling, PipelineJobStatus.Cancelled], statuses);
        Assert.Equal(PipelineJobStatus.Cancelled, cancelled.Status);
        Assert.Equal(PipelineJobStatus.Cancelled, (await job.GetAsync()).Status);
        // Deleting the job takes it off the supervisor's list.
        await job.DeleteAsync();
        // Deleting the job removes it from the active list, not just from the Running status.
        Assert.DoesNotContain(await Supervisor.GetActiveJobsAsync(default), x => x.Id == running.Id);
    }

    [Fact]
    public async Task Debugger_StepsAndPausesAtABreakpointWithTheCallFrame_ContinueResumes()
    {
        cluster.SignIn();
        // Literal, forward, log: the ids at index 1 and 2 are the forward and log operators that
        // the step and the breakpoint target.
        var topology = PipelineRun.Chain(("std/literal", Literal("7")), ("std/forward", null), ("std/log", Log("{{ input[\"value\"][0] }}")));
        var (forward, log) = (topology.Operators[1].Id, topology.Operators[2].Id);

        // A debug run breaks before its entry operator.
        var job = await cluster.StartAsync(topology, debug: true);
        // An unbounded channel buffers every debug event, so NextAsync can skip the ones it is not
        // waiting for without losing any.
        var events = Channel.CreateUnbounded<PipelineDebugEvent>();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var stream = new BroadcastStream<PipelineDebugEvent>(cluster.Grains, cluster.Client.ServiceProvider.GetRequiredService<Serializer>(),
            BroadcastStreamId.Create(Constants.PipelineDebugNamespace, (await job.GetAsync()).Id));
        // Pumps the stream into the channel in the background until the stop token ends the
        // subscription.
        _ = Task.Run(async () =>
        {
            await foreach (var e in stream.SubscribeAsync(stop.Token))
                events.Writer.TryWrite(e);
        });

        // Events of the pause at the entry may come before or after the subscription: match on what is awaited.
        async Task<T> NextAsync<T>(Func<T, bool> match) where T : PipelineDebugEvent
        {
            // Discards events until one has the wanted type and matches; the 60-second stop token
            // bounds the wait.
            while (true)
                if (await events.Reader.ReadAsync(stop.Token) is T e && match(e))
                    return e;
        }

        // Saving the state publishes a snapshot: once one arrives, the subscription is in place.
        while (!events.Reader.TryPeek(out _))
        {
            await job.DebugCommandAsync(new PipelineDebugCommand(PipelineDebugCommandId.SaveState, Guid.Empty));
            await Task.Delay(100);
        }

        // Resuming the paused run starts no second one beside it.
        await job.ResumeAsync();

        // A step pauses again at the next operator called.
        await job.DebugCommandAsync(new PipelineDebugCommand(PipelineDebugCommandId.Step, Guid.Empty));
        // A step is not a breakpoint that was set, so its BreakpointId is Guid.Empty; it pauses on
        // the call from the literal into forward.
        var stepped = await NextAsync<PipelineBreakpointHit>(x => x.SinkId == forward);
        Assert.Equal((Guid.Empty, topology.Operators[0].Id, forward), (stepped.BreakpointId, stepped.SourceId, stepped.SinkId));

        // Setting a breakpoint on the log operator publishes a PipelineBreakpointSet whose id the
        // later hit and call frame carry.
        await job.DebugCommandAsync(new PipelineDebugCommand(PipelineDebugCommandId.Set, log));
        var set = await NextAsync<PipelineBreakpointSet>(x => x.OperatorId == log);
        await job.DebugCommandAsync(new PipelineDebugCommand(PipelineDebugCommandId.Continue, Guid.Empty));

        // The hit and its call frame are separate events, both matched by the id of the breakpoint
        // that was set.
        var hit = await NextAsync<PipelineBreakpointHit>(x => x.BreakpointId == set.BreakpointId);
        var frame = await NextAsync<PipelineBreakpointCallFrame>(x => x.BreakpointId == set.BreakpointId);
        Assert.Equal((forward, log), (hit.SourceId, hit.SinkId));
        // The frame's Input is the batch arriving at the log operator: the literal's 7, passed on
        // unchanged by forward.
        Assert.Equal(7, ((Int32Array)frame.Input.Column("value")).GetValue(0));
        // While paused at a breakpoint the job stays Running, and the log operator has not run
        // yet, so there is no alert.
        Assert.Equal(PipelineJobStatus.Running, (await job.GetAsync()).Status);
        Assert.Empty(await job.GetAlertsAsync());

        // The second Continue lets the log operator run, which completes the job and raises its
        // one alert, "7".
        await job.DebugCommandAsync(new PipelineDebugCommand(PipelineDebugCommandId.Continue, Guid.Empty));

        Assert.Equal(PipelineJobStatus.Completed, (await job.WaitForAsync(PipelineRun.IsFinished)).Status);
        Assert.Equal("7", Assert.Single(await job.AlertsAsync(1)).Message);
        // Stops the background pump, which would otherwise wait on the subscription until the 60
        // seconds are up.
        stop.Cancel();
    }
}
