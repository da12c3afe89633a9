/*
 * Runs a pipeline topology directly: each operator is resolved by kind from the module registry,
 * given its own runtime context, initialized, and stored by topology id. Data moves by emission:
 * when an operator emits a batch, its emit handler finds the matching outgoing pipes and runs
 * every sink operator concurrently, awaiting them all. Execution starts at the entry point
 * operator with an empty record batch, and every operator call goes through one guarded path that
 * skips fatally failed operators and turns exceptions into operator errors or warnings.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Compiler.Runtime;
using Microsoft.Extensions.Logging;
using Orleans.Runtime;

namespace Pritador.Fusion.Pipeline.Compiler;

public class PipelineExecutor(ILoggerFactory loggerFactory, IGrainContext grainContext, IModuleRegistry moduleRegistry) {
    private ILoggerFactory _loggerFactory = loggerFactory;
    private IGrainContext _grainContext = grainContext;
    private IModuleRegistry _moduleRegistry = moduleRegistry;

    public async Task ExecuteAsync(IPipelineContext ctx, PipelineTopology topology, PipelineExecutionOptions options,
        CancellationToken cancellationToken) {
        ILogger<PipelineExecutor> log = this._loggerFactory.CreateLogger<PipelineExecutor>();
        Dictionary<Guid, (IPipelineOperator, IPipelineOperatorContext)> operators = new();
        // Captured once so every operator context shares the scheduler that was current when
        // execution began.
        TaskScheduler taskScheduler = TaskScheduler.Current;

        // Only applies when a debugger is attached; the debug option decides whether it breaks.
        ctx.Debugger?.CurrentState.SetShouldBreak(options.Debug);

        foreach (PipelineTopology.Operator op in topology.Operators) {

            IPipelineOperator operatorInstance = this._moduleRegistry.ResolveComponent<IPipelineOperator>(ModuleComponentType.PipelineOperator, op.Kind);
            RuntimePipelineOperatorContext operatorContext = new(ctx, op.Id, this._grainContext, taskScheduler, op.Configuration, log,
                cancellationToken);

            operatorContext.SetEmitHandler(async (operatorContext, data, selector, operatorCancellationToken) => {
                // A pipe matches if it leaves the emitting operator and either carries the emitted
                // selector or a negative selector, which accepts any; for example, selector 2
                // reaches pipes with 2 or -1 but not 1.
                IEnumerable<Task> tasks = topology.Pipes.Where(pipe => pipe.SourceId == operatorContext.TopologyOperatorId &&
                    (pipe.Selector == selector || pipe.Selector < 0)).Select(pipe => ExecuteOperator(pipe.SinkId));

                await Task.WhenAll(tasks);

                async Task ExecuteOperator(Guid operatorId) {
                    (IPipelineOperator op, IPipelineOperatorContext taskContext) destination = operators[operatorId];
                    await ExecuteAsync(operatorContext.TopologyOperatorId, selector, destination.op, destination.taskContext, data, operatorCancellationToken);
                }
            });

            await operatorInstance.InitializeAsync(operatorContext);

            operators[op.Id] = (operatorInstance, operatorContext);
        }

        (IPipelineOperator op, IPipelineOperatorContext context) entry = operators[topology.EntryPointId];
        // The entry operator has no source, so it gets an empty id, selector -1 and an empty
        // batch.
        await ExecuteAsync(Guid.Empty, -1, entry.op, entry.context, PipelineConstants.EmptyRecordBatch, cancellationToken);
    }

    private async Task ExecuteAsync(Guid sourceOperatorId, int selector, IPipelineOperator op, IPipelineOperatorContext context, RecordBatch recordBatch,
        CancellationToken cancellationToken) {
        // An operator that raised a fatal error runs no more in this job.
        if (context.Log is RuntimePipelineLogger { FatalErrorRaised: true })
            return;

        try {
            context.SetRequestContext();
            // The debugger hook sees each call frame before the operator runs.
            await context.PipelineContext.DebugAsync(
                new PipelineCallFrame(sourceOperatorId, context.TopologyOperatorId, selector, 0, recordBatch),
                cancellationToken);

            await op.ExecuteAsync(context.Call(sourceOperatorId, selector), recordBatch, cancellationToken);
        } catch (Exception ex) {
            HandleException(context, ex);
        }
    }

    private static void HandleException(IPipelineOperatorContext context, Exception ex) {
        // An AggregateException is flattened by handling each inner exception in turn;
        // cancellation is dropped silently, and a PipelineException is rethrown so it leaves
        // ExecuteAsync and reaches whoever awaited the call.
        switch (ex) {
            case AggregateException ae:
                foreach (Exception inner in ae.InnerExceptions) {
                    HandleException(context, inner);
                }

                break;
            // This specific API error code gets a fixed message instead of the exception text.
            case ApiException { Code: "00120" }:
                context.Error("Unlicensed");
                break;
            case ApiException:
                context.Error(ex.Message);
                break;
            case OrleansException orleansException:
                context.Log.LogError(orleansException, orleansException.Message);
                context.Warning("Failed to deliver cluster message. This may occur when the application is shutting down, or due to network conditions.");
                break;
            case OperationCanceledException:
                break;
            case PipelineException pe:
                throw pe;
            default:
                context.Error(ex.Message);
                break;
        }
    }
}
