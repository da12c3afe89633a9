/*
 * Runs one topology both through the interpreter and through the compile path, then compares what
 * the sink recorded. Every run creates a fresh job id, and SinkOperator.Received is static and
 * keyed by job id, so runs in the same process never mix their results. The compile path registers
 * the module's operator types, compiles the topology and generates C# source for it. It then loads
 * that source with the assemblies the generator collected and runs it through an operator factory.
 * That factory uses the same registry and grain context as the interpreter.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Orleans;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Pipeline.Compiler;
using Pritador.Fusion.Pipeline.Compiler.Codegen;
using Pritador.Fusion.Pipeline.Compiler.Runtime;

namespace Pritador.Tests.Pipelines;

/// <summary>
/// The interpreter (PipelineExecutor) and the compile path (PipelineCompiler → ClrSourceGenerator
/// → ClrPipelineRuntime with RuntimePipelineOperatorFactory) over test operators.
/// </summary>
public class PipelineRuntimeTests
{
    private readonly TestModuleRegistry _modules = new();
    private readonly TestGrainContext _grainContext = new();

    /// <summary>
    /// Operator ids are static, so the expected sink tuples can name Scale as their source.
    /// </summary>
    private static readonly Guid Values = Guid.NewGuid(), Scale = Guid.NewGuid(), Sink = Guid.NewGuid();

    // values ─0→ scale(×10) ─→ sink, and values ─1→ sink (never fires: values emits on 0 only).
    private static PipelineTopology Topology(string scaleKind = "test/scale") => new PipelineTopology.Builder()
        .Id(Guid.NewGuid())
        .EntryPoint(Values)
        .WithOperator(o => o.Id(Values).Kind("test/values").Configure("Values", "1,2,3"))
        .WithOperator(o => o.Id(Scale).Kind(scaleKind).Configure("Factor", "10"))
        .WithOperator(o => o.Id(Sink).Kind("test/sink"))
        .WithPipe(p => p.Source(Values).Sink(Scale).Selector(0))
        .WithPipe(p => p.Source(Values).Sink(Sink).Selector(1))
        .WithPipe(p => p.Source(Scale).Sink(Sink))
        .Build();

    /// <summary>
    /// The grain factory comes from the test grain context's services, and alerts go to the given
    /// in-memory stream.
    /// </summary>
    private RuntimePipelineContext Context(Guid jobId, Guid topologyId, TestEventStream events) => new(
        jobId, topologyId, _grainContext.ActivationServices.GetRequiredService<IGrainFactory>(),
        new PipelineAlertDispatcher(events), NullLogger.Instance, CancellationToken.None);

    private async Task<Guid> InterpretAsync(PipelineTopology topology, TestEventStream events)
    {
        var jobId = Guid.NewGuid();
        await new PipelineExecutor(NullLoggerFactory.Instance, _grainContext, _modules)
            .ExecuteAsync(Context(jobId, topology.Id, events), topology, new PipelineExecutionOptions(), CancellationToken.None);
        return jobId;
    }

    private async Task<Guid> CompileAndRunAsync(PipelineTopology topology, TestEventStream events)
    {
        var jobId = Guid.NewGuid();
        var types = new PipelineTypeRegistry();
        types.RegisterModuleTypes(_modules);
        var compilation = new PipelineCompiler(types, NullLoggerFactory.Instance).Compile(topology, new PipelineCompilerOptions(), CancellationToken.None);
        // The generator, the factory and the context all get the same job id, so the sink records
        // the compiled run under the id this method returns.
        var generator = new ClrSourceGenerator(new ClrSourceGenerator.GeneratorOptions { JobId = jobId });
        await using var source = new StringWriter();
        await generator.GenerateAsync(source, compilation, CancellationToken.None);

        // Builds a runtime from the generated source text and the assemblies the generator
        // collected; it is disposed after the run.
        using var runtime = ClrPipelineRuntime.FromSource(compilation.Module.Name, source.ToString(), generator.CollectedAssemblies);
        using var factory = new RuntimePipelineOperatorFactory(_modules, _grainContext, TaskScheduler.Current, jobId, topology.Id, NullLoggerFactory.Instance);
        await runtime.ExecuteAsync(Context(jobId, topology.Id, events), factory, CancellationToken.None);
        return jobId;
    }

    [Fact]
    public async Task CompiledRuntime_GivesTheInterpretersResult()
    {
        var topology = Topology();

        var interpreted = SinkOperator.Received[await InterpretAsync(topology, new TestEventStream())];
        var compiled = SinkOperator.Received[await CompileAndRunAsync(topology, new TestEventStream())];

        // Values 1, 2 and 3 times the factor of 10 give 10, 20 and 30. Each arrives with Scale as
        // its source, because the selector-1 pipe from values never fires.
        Assert.Equal([(Scale, 10), (Scale, 20), (Scale, 30)], interpreted.ToArray());
        Assert.Equal(interpreted.ToArray(), compiled.ToArray());
    }

    [Fact]
    public async Task FailingOperator_RaisesAnErrorAlertForThatOperator_BothWays()
    {
        var topology = Topology("test/fail");

        // Both execution paths run in turn, each with a fresh event stream.
        foreach (var run in new Func<PipelineTopology, TestEventStream, Task<Guid>>[] { InterpretAsync, CompileAndRunAsync })
        {
            var events = new TestEventStream();
            var jobId = await run(topology, events);

            // Exactly one alert is expected. It carries the failing operator's id and the
            // exception message thrown by FailOperator.
            var alert = Assert.Single(events.Published.OfType<AlertPipelineJobEvent>()).Alert;
            Assert.Equal((PipelineAlertSeverity.Error, jobId, Scale, "operator failed"), (alert.Severity, alert.JobId, alert.OperatorId, alert.Message));
            // The failing operator forwards nothing, so the sink never creates a queue for this
            // job.
            Assert.False(SinkOperator.Received.ContainsKey(jobId));
        }
    }
}
