/*
 * Runs a configured script against each record batch that reaches this pipeline operator.
 * InitializeAsync reads the definition from the operator configuration and resolves its engine.
 * The first ExecuteAsync call compiles the script and keeps the result for all later batches. Each
 * batch is passed to the compiled entry point with an optional timeout. The input batch is then
 * re-emitted on Completed, or on Error if compilation or execution failed.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Script.Engines;

namespace Pritador.Fusion.Pipeline.Script.Operators;

public class ScriptExecuteOperator : BasePipelineOperator
{
    private class Options
    {
        public ScriptDefinition? Definition { get; set; }
    }

    /// <summary>
    /// Output carries batches the script emits itself, while Completed and Error carry the
    /// unchanged input batch.
    /// </summary>
    public enum Selector
    {
        Completed, Error, Output
    }

    public ScriptExecuteOperator(ScriptEngineFactory scriptEngineFactory)
    {
        EngineFactory = scriptEngineFactory;
        Engine = null;
    }

    private ScriptCompilation? Compilation { get; set; }

    private ScriptDefinition? Definition { get; set; }

    private ScriptEngineFactory EngineFactory { get; }

    private IScriptEngine? Engine { get; set; }

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        var config = context.Configuration<Options>();
        if (config is null || config.Definition is null)
        {
            context.FatalError("Configuration is required");
            return Task.CompletedTask;
        }

        Definition = config.Definition;

        if (string.IsNullOrWhiteSpace(Definition.Engine))
        {
            context.FatalError("An engine kind must be specified");
            return Task.CompletedTask;
        }

        Engine = EngineFactory.Create(Definition.Engine!);

        if (Engine == null)
        {
            context.FatalError("The specified script engine <" + Definition.Engine + "> is not available.");
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(
        IPipelineOperatorContext context,
        Apache.Arrow.RecordBatch data,
        CancellationToken cancellationToken)
    {
        // Compilation happens once per operator instance. A failed result is cached too, so every
        // later batch goes straight to Error without recompiling.
        if (Compilation is null)
        {
            Compilation = Engine.Compile(Definition);
        }

        if (!Compilation.IsSuccess)
        {
            context.Error("Failed to execute script. Validate the script in the script editor for more information.");
            await context.EmitAsync(data, Selector.Error);
            return;
        }

        if (Compilation.EntryPoint is null)
        {
            context.Error("Script does not contain a valid entry point. See documentation for more information.");
            await context.EmitAsync(data, Selector.Error);
            return;
        }

        // A null Runtime, or a value of zero or less, means no timeout; for example, 30 cancels
        // the linked token after 30 seconds.
        int? maxExecutionTime = Definition?.Runtime?.MaxExecutionTime;

        // Linking lets job cancellation reach the script token, while the timeout cancels only
        // this execution.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        if (maxExecutionTime is not null and > 0)
        {
            cts.CancelAfter(TimeSpan.FromSeconds(maxExecutionTime.Value));
        }

        PipelineScriptContext scriptContext = new(context);

        try
        {
            await Compilation.EntryPoint(
                scriptContext,
                data,
                cts.Token
            );
            // Completed is emitted only after the entry point's task finishes without throwing.
            await context.EmitAsync(data, Selector.Completed);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Script execution was aborted because of script timeout

            if (cts.IsCancellationRequested)
            {
                // The catch filter has already ruled out job cancellation, so a cancelled linked
                // source here can only come from the timeout. Otherwise the script raised the
                // cancellation itself.
                context.Error(ex, $"Script execution exceeded timeout of {maxExecutionTime} second(s)");
            }
            else
            {
                context.Error(ex, "Script execution was canceled");
            }
            await context.EmitAsync(data, Selector.Error);
        }
        catch (OperationCanceledException ex)
        {
            // Job was canceled
            context.Error(ex, "Script execution was canceled by job");
            // Reached when the job token was cancelled; the input batch still goes to Error.
            await context.EmitAsync(data, Selector.Error);
        }
        catch (Exception ex)
        {
            // Script execution was aborted because of an exception
            context.Error(ex, "Script execution failed: " + ex.Message);
            // Any other exception, including OverflowException from checked arithmetic, is logged
            // with its message and routes the input batch to Error.
            await context.EmitAsync(data, Selector.Error);
        }
    }
}
