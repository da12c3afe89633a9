using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;

namespace Pritador.Tests.Host;

/// <summary>
/// Runs a pipeline topology through the grains as a client would: the store keeps it, the
/// supervisor starts a job, the job grain reports its status and the alerts it stored. Call
/// <see cref="ClusterFixture.SignIn"/> first.
/// </summary>
public static class PipelineRun
{
    /// <summary>
    /// A straight line of operators, the first one the entry: everything an operator emits, on any
    /// selector, goes to the next one.
    /// </summary>
    public static PipelineTopology Chain(params (string Kind, IDictionary<string, string>? Configuration)[] operators)
    {
        var ids = operators.Select(_ => Guid.NewGuid()).ToArray();
        var builder = new PipelineTopology.Builder().Id(Guid.NewGuid()).EntryPoint(ids[0]).Metadata("name", "test");
        for (var i = 0; i < operators.Length; i++)
        {
            var (id, (kind, configuration)) = (ids[i], operators[i]);
            builder.WithOperator(op => op.Id(id).Kind(kind).Configuration(configuration ?? new Dictionary<string, string>()));
            if (i > 0)
            {
                builder.Connect(ids[i - 1], id);
            }
        }

        return builder.Build();
    }

    /// <summary>Stores the topology and has the supervisor start a job for it.</summary>
    public static async Task<IPipelineJobGrain> StartAsync(this ClusterFixture cluster, PipelineTopology topology, bool debug = false)
    {
        await cluster.Grains.GetGrain<IPipelineStoreGrain>(Guid.Empty).AddAsync(topology, default);
        var job = await cluster.Grains.GetGrain<IPipelineSupervisorGrain>(Guid.Empty)
            .ExecuteAsync(topology.Id, new PipelineExecutionOptions { Debug = debug }, default);
        return cluster.Grains.GetGrain<IPipelineJobGrain>(job.Id);
    }

    public static bool IsFinished(PipelineJob job)
        => job.Status is PipelineJobStatus.Completed or PipelineJobStatus.Faulted or PipelineJobStatus.Cancelled;

    /// <summary>Polls the job until <paramref name="condition"/> holds; fails after the timeout.</summary>
    public static async Task<PipelineJob> WaitForAsync(this IPipelineJobGrain job, Func<PipelineJob, bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var current = await job.GetAsync();
        while (!condition(current))
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"Job {current.Id} is still {current.Status}");
            }

            await Task.Delay(100);
            current = await job.GetAsync();
        }

        return current;
    }

    /// <summary>
    /// The job's stored alerts, once there are at least <paramref name="count"/> (or the timeout
    /// passed): the job grain stores what its run raised just after it reports the final status.
    /// </summary>
    public static async Task<ICollection<PipelineAlert>> AlertsAsync(this IPipelineJobGrain job, int count, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var alerts = await job.GetAlertsAsync();
        while (alerts.Count < count && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
            alerts = await job.GetAlertsAsync();
        }

        return alerts;
    }

    /// <summary>Runs the topology to its end; returns the finished job and its stored alerts (see AlertsAsync).</summary>
    public static async Task<(PipelineJob Job, ICollection<PipelineAlert> Alerts)> RunAsync(this ClusterFixture cluster, PipelineTopology topology, int alerts = 0)
    {
        var job = await cluster.StartAsync(topology);
        var finished = await job.WaitForAsync(IsFinished);
        return (finished, await job.AlertsAsync(alerts));
    }
}
