using System.Collections.Concurrent;
using Apache.Arrow;
using Microsoft.Extensions.DependencyInjection;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Tests.Host;
using Pritador.Tests.Network;

namespace Pritador.Tests.Industrial;

/// <summary>Emits the batch a test stored under the configured Key.</summary>
public class BatchSourceOperator : BasePipelineOperator
{
    public static readonly ConcurrentDictionary<string, RecordBatch> Batches = new();

    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
        => context.EmitAsync(Batches[context.Configuration<Options>().Key!], 0);

    public class Options { public string? Key { get; set; } }
}

/// <summary>Records, per job, each batch it receives as rows of column values (null for a null batch), under its Name.</summary>
public class CaptureOperator : BasePipelineOperator
{
    public static readonly ConcurrentDictionary<Guid, ConcurrentQueue<(string Name, Dictionary<string, object?>[]? Rows)>> Received = new();

    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var rows = data is null ? null : Enumerable.Range(0, data.Length).Select(i => data.Schema.FieldsList
            .Select((f, c) => (f.Name, Value: data.Column(c) is ListArray list ? list.GetValue(i) : data.Column(c).GetValue(i)))
            .ToDictionary(x => x.Name, x => x.Value)).ToArray();
        Received.GetOrAdd(context.JobId, _ => new()).Enqueue((context.Configuration<Options>().Name!, rows));
        return Task.CompletedTask;
    }

    public class Options { public string? Name { get; set; } }
}

[Module("industrial-tests", "Industrial tests")]
public class IndustrialTestModule : BaseModule
{
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        context.RegisterPipelineOperator<BatchSourceOperator>("industrial-tests/batch");
        context.RegisterPipelineOperator<CaptureOperator>("industrial-tests/capture");
        return Task.CompletedTask;
    }
}

/// <summary>
/// Pipelines run by the host (HostRuns), with the test operators above added to its module registry.
/// </summary>
public static class IndustrialPipelines
{
    /// <summary>Stores the topology and starts a job of it.</summary>
    public static async Task<IPipelineJobGrain> StartAsync(ClusterFixture cluster, PipelineTopology topology)
    {
        var registry = cluster.Services.GetRequiredService<IModuleRegistry>();
        if (!registry.Modules.Any(x => x.Id == "industrial-tests"))
            await registry.RegisterModuleAsync<IndustrialTestModule>();

        return await cluster.StartAsync(topology);
    }

    /// <summary>Runs a job to its end: its status, alert messages and what the capture operators received.</summary>
    public static async Task<(PipelineJobStatus Status, string[] Alerts, (string Name, Dictionary<string, object?>[]? Rows)[] Captured)> RunAsync(
        ClusterFixture cluster, PipelineTopology topology)
    {
        var job = await StartAsync(cluster, topology);
        var status = await HostRuns.FinishedAsync(job);
        return (status, (await job.GetAlertsAsync()).Select(x => x.Message).ToArray(), Captured(job.GetPrimaryKey()));
    }

    public static (string Name, Dictionary<string, object?>[]? Rows)[] Captured(Guid jobId)
        => CaptureOperator.Received.TryGetValue(jobId, out var queue) ? queue.ToArray() : [];

    /// <summary>
    /// batch ─→ first ─0→ second ─n→ capture "n" for selectors 0-3: one operator writes, the next
    /// reads back. With no batch, first is the entry point; with no second, first's outputs are
    /// captured.
    /// </summary>
    public static PipelineTopology Topology(RecordBatch? batch, (string Kind, object Options) first, (string Kind, object Options)? second = null)
    {
        Guid source = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid();
        var builder = new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", first.Kind)
            .WithOperator(o => Configure(o.Id(a).Kind(first.Kind), first.Options));
        if (batch is not null)
        {
            var key = Guid.NewGuid().ToString();
            BatchSourceOperator.Batches[key] = batch;
            builder.EntryPoint(source)
                .WithOperator(o => o.Id(source).Kind("industrial-tests/batch").Configure("Key", key))
                .WithPipe(p => p.Source(source).Sink(a).Selector(0));
        }
        else
        {
            builder.EntryPoint(a);
        }

        var last = a;
        if (second is { } s)
        {
            builder.WithOperator(o => Configure(o.Id(b).Kind(s.Kind), s.Options)).WithPipe(p => p.Source(a).Sink(b).Selector(0));
            last = b;
        }

        for (var selector = 0; selector < 4; selector++)
        {
            var (capture, name) = (Guid.NewGuid(), selector.ToString());
            builder.WithOperator(o => o.Id(capture).Kind("industrial-tests/capture").Configure("Name", name))
                .WithPipe(p => p.Source(last).Sink(capture).Selector(int.Parse(name)));
        }

        return builder.Build();
    }

    /// <summary>Operator options as flat configuration keys ("ids:0", ...).</summary>
    private static PipelineTopology.Operator.Builder Configure(PipelineTopology.Operator.Builder o, object options)
    {
        foreach (var p in options.GetType().GetProperties())
        {
            switch (p.GetValue(options))
            {
                case null: break;
                case System.Array array:
                    for (var i = 0; i < array.Length; i++)
                        o.Configure($"{p.Name}:{i}", array.GetValue(i)!.ToString());
                    break;
                case var value: o.Configure(p.Name, value.ToString()); break;
            }
        }

        return o;
    }
}
