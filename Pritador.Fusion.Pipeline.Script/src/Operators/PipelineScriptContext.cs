/*
 * Adapts the pipeline operator context to IScriptContext by forwarding log calls to its logger and
 * emitted batches to its emit method.
 */
using System;
using System.Threading.Tasks;

using Apache.Arrow;

using Pritador.Fusion.Infrastructure.Pipeline;

using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Script.Operators;

public class PipelineScriptContext : IScriptContext
{
    public PipelineScriptContext(IPipelineOperatorContext context)
    {
        Context = context;
    }

    private IPipelineOperatorContext Context { get; }

    public void LogInformation(string message)
    {
        Context.Log.LogInformation(message);
    }

    public void LogError(string message)
    {
        Context.Log.LogError(message);
    }

    public void LogError(Exception ex, string message)
    {
        Context.Log.LogError(ex, message);
    }

    public void LogWarning(string message)
    {
        Context.Log.LogWarning(message);
    }

    public Task EmitAsync(RecordBatch data)
    {
        // Every batch a script emits leaves on the Output selector, separate from the Completed
        // and Error selectors the operator uses for the input batch.
        return Context.EmitAsync(data, ScriptExecuteOperator.Selector.Output);
    }
}
