using System.Collections.Concurrent;
using Apache.Arrow;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Orleans;
using Orleans.Hosting;
using Orleans.Runtime;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Streaming;

namespace Pritador.Tests.Pipelines;

// Test operators for the runtime tests (the generated code names them, so they are public and
// top-level). "values" emits an Int32 column on selector 0; "scale" multiplies it and forwards;
// "sink" records what it receives per job; "fail" throws.
public class ValuesOperator : BasePipelineOperator
{
    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // "1,2,3" parses to 1, 2, 3. An empty entry or non-numeric text makes int.Parse throw, and
        // a missing Values setting fails at Split.
        var values = context.Configuration<Options>().Values!.Split(',').Select(int.Parse);
        var batch = new RecordBatch.Builder().Append("value", false, c => c.Int32(a => a.AppendRange(values))).Build();
        // Emits only on selector 0, so pipes that leave from selector 1 receive nothing.
        return context.EmitAsync(batch, 0);
    }

    public class Options { public string? Values { get; set; } }
}

public class ScaleOperator : BasePipelineOperator
{
    /// <summary>
    /// Set in InitializeAsync, so ExecuteAsync depends on initialization having run first;
    /// otherwise the factor stays 0.
    /// </summary>
    private int _factor;

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _factor = int.Parse(context.Configuration<Options>().Factor!);
        return Task.CompletedTask;
    }

    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Reads the "value" column's buffer as Int32 values and multiplies each one, for example 3
        // × 10 = 30.
        var values = ((Int32Array)data.Column("value")).Values.ToArray().Select(v => v * _factor);
        // Forwarding passes the batch on without a selector, along the scale-to-sink pipe.
        return context.ForwardAsync(new RecordBatch.Builder().Append("value", false, c => c.Int32(a => a.AppendRange(values))).Build());
    }

    public class Options { public string? Factor { get; set; } }
}

public class SinkOperator : BasePipelineOperator
{
    /// <summary>
    /// Static and shared by every test in the process, keyed by job id; entries are never removed.
    /// </summary>
    public static readonly ConcurrentDictionary<Guid, ConcurrentQueue<(Guid Source, int Value)>> Received = new();

    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // The queue is created on the first batch a job delivers, so a job whose sink never runs
        // has no key at all.
        var queue = Received.GetOrAdd(context.JobId, _ => new());
        foreach (var v in ((Int32Array)data.Column("value")).Values.ToArray())
            queue.Enqueue((context.SourceOperatorId, v));
        return Task.CompletedTask;
    }
}

public class FailOperator : BasePipelineOperator
{
    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
        => throw new InvalidOperationException("operator failed");
}

/// <summary>A module registry holding only the test operators, resolved the way modules resolve them.</summary>
public sealed class TestModuleRegistry : IModuleRegistry
{
    /// <summary>
    /// All four components belong to module "test" and are registered as pipeline operators.
    /// </summary>
    private readonly List<ModuleComponentRegistration> _components =
    [
        new("test", ModuleComponentType.PipelineOperator, "test/values", typeof(ValuesOperator)),
        new("test", ModuleComponentType.PipelineOperator, "test/scale", typeof(ScaleOperator)),
        new("test", ModuleComponentType.PipelineOperator, "test/sink", typeof(SinkOperator)),
        new("test", ModuleComponentType.PipelineOperator, "test/fail", typeof(FailOperator)),
    ];

    public IQueryable<ModuleComponentRegistration> Components => _components.AsQueryable();
    public IQueryable<ModuleRegistration> Modules => throw new NotSupportedException();
    /// <summary>
    /// Returns every registration of the given component type, or none.
    /// </summary>
    public IEnumerable<ModuleComponentRegistration> FindComponentsByType(string type) => _components.Where(x => x.Type == type);
    /// <summary>
    /// moduleId is ignored. Single throws unless exactly one registration matches both type and id.
    /// </summary>
    public ModuleComponentRegistration FindComponent(string type, string id, string? moduleId = null) => _components.Single(x => x.Type == type && x.Id == id);
    public T ResolveComponent<T>(string type, string id, string? moduleId = null) where T : class
        => (T)Activator.CreateInstance(FindComponent(type, id).ComponentType)!;
    public Task RegisterInstalledModulesAsync() => throw new NotSupportedException();
    public Task RegisterModuleAsync<T>() => throw new NotSupportedException();
    public Task RegisterModuleAsync(Type moduleType) => throw new NotSupportedException();
    public Task RegisterComponentAsync<T>(string type, string id) where T : class => throw new NotSupportedException();
}

/// <summary>
/// The activation the runtime runs in: only its services (an unstarted cluster client's grain
/// factory and serializer) are used by operators that make no grain calls.
/// </summary>
public sealed class TestGrainContext : IGrainContext
{
    public IServiceProvider ActivationServices { get; } =
        new ServiceCollection().AddOrleansClient(c => c.UseLocalhostClustering()).BuildServiceProvider();

    public GrainReference GrainReference => throw new NotSupportedException();
    public GrainId GrainId => throw new NotSupportedException();
    /// <summary>
    /// Lookups of the instance, components and target return null rather than throwing.
    /// </summary>
    public object? GrainInstance => null;
    public ActivationId ActivationId => throw new NotSupportedException();
    public GrainAddress Address => throw new NotSupportedException();
    public IGrainLifecycle ObservableLifecycle => throw new NotSupportedException();
    public IWorkItemScheduler Scheduler => throw new NotSupportedException();
    /// <summary>
    /// Reports an already completed deactivation task.
    /// </summary>
    public Task Deactivated => Task.CompletedTask;
    public void SetComponent<TComponent>(TComponent? value) where TComponent : class => throw new NotSupportedException();
    public object? GetComponent(Type componentType) => null;
    public object? GetTarget() => null;
    public void ReceiveMessage(object message) => throw new NotSupportedException();
    public void Activate(Dictionary<string, object>? requestContext, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public void Deactivate(DeactivationReason deactivationReason, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public void Rehydrate(IRehydrationContext context) => throw new NotSupportedException();
    public void Migrate(Dictionary<string, object>? requestContext, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    /// <summary>
    /// Two contexts are equal only when they are the same object.
    /// </summary>
    public bool Equals(IGrainContext? other) => ReferenceEquals(this, other);
}

/// <summary>The job event stream as the alert dispatcher publishes to it, kept in memory.</summary>
public sealed class TestEventStream : IBroadcastStream<PipelineJobEvent>
{
    /// <summary>
    /// Events are queued in the order they are published.
    /// </summary>
    public ConcurrentQueue<PipelineJobEvent> Published { get; } = new();
    public BroadcastStreamId StreamId => throw new NotSupportedException();
    public IAsyncEnumerable<PipelineJobEvent> SubscribeAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    /// <summary>
    /// Enqueues synchronously and returns an already completed ValueTask.
    /// </summary>
    public ValueTask PublishAsync(PipelineJobEvent message) { Published.Enqueue(message); return default; }
}
