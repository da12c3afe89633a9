/*
 * Runs one pipeline operator on a record batch and turns its failures into operator alerts instead
 * of exceptions. ExecuteDebugAsync first hands a call frame to the pipeline context's debugger,
 * which can hold the call until the user resumes, and then goes through ExecuteOperatorAsync. Both
 * return early once the operator's runtime logger has recorded a fatal error, so a failed operator
 * neither pauses the debugger nor runs again.
 */
using Apache.Arrow;

using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Infrastructure.Pipeline;

using Microsoft.Extensions.Logging;

using Orleans.Runtime;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime
{
    public static class PipelineOperatorExtensions
    {
        public static async Task ExecuteDebugAsync(
            this IPipelineOperator op,
            IPipelineOperatorContext operatorContext,
            RecordBatch data,
            int selector,
            CancellationToken cancellationToken)
        {
            // Checked here as well so that a fatally failed operator does not stop at a breakpoint
            // only to be skipped afterward.
            if (operatorContext.Log is RuntimePipelineLogger { FatalErrorRaised: true })
                return;

            await operatorContext.PipelineContext.DebugAsync(
                new PipelineCallFrame(
                    operatorContext.SourceOperatorId,
                    operatorContext.TopologyOperatorId,
                    selector,
                    0,
                    data
                ),
                cancellationToken);

            await ExecuteOperatorAsync(op, operatorContext, data, cancellationToken);
        }

        public static async Task ExecuteOperatorAsync(
            this IPipelineOperator op,
            IPipelineOperatorContext operatorContext,
            RecordBatch data,
            CancellationToken cancellationToken)
        {
            // An operator that raised a fatal error runs no more in this job.
            if (operatorContext.Log is RuntimePipelineLogger { FatalErrorRaised: true })
                return;

            try
            {
                // Set before execution so that alerts raised while the operator runs are
                // attributed to its job by the alert dispatcher.
                operatorContext.SetRequestContext();

                await op.ExecuteAsync(operatorContext, data, cancellationToken);
            }
            catch (Exception ex)
            {
                // Only a PipelineException escapes from here; every other failure ends as an
                // error, a warning or nothing.
                HandleException(operatorContext, ex);
            }
        }

        private static void HandleException(IPipelineOperatorContext context, Exception ex)
        {
            switch (ex)
            {
                case AggregateException aggregateEx:
                {
                    // Each inner exception is handled on its own and recursively, so nested
                    // aggregates flatten; a PipelineException among them ends the loop and
                    // propagates, and later inner exceptions go unreported.
                    foreach (var innerEx in aggregateEx.InnerExceptions)
                        HandleException(context, innerEx);

                    break;
                }
                // This case must stay above the general ApiException case, which would otherwise
                // match first.
                case ApiException { Code: "00120" }:
                {
                    context.Error("Unlicensed");
                    break;
                }
                case ApiException apiException:
                {
                    context.Error(apiException.Message);
                    break;
                }
                // Cancellation produces no alert and is not rethrown, so the caller sees a normal
                // return.
                case OperationCanceledException:
                {
                    break;
                }
                case OrleansException orleansException:
                {
                    context.Log.LogError(orleansException, orleansException.Message);
                    context.Warning("Failed to deliver cluster message. This may occur when the application is shutting down, or due to network conditions.");
                    break;
                }
                case PipelineException pipelineException:
                {
                    // Rethrowing with "throw pipelineException" resets the stack trace to this frame.
                    throw pipelineException;
                }
                default:
                {
                    context.Error(ex.Message);
                    break;
                }
            }
        }
    }
}
