/*
 * Starts another pipeline each time a record batch passes through, then forwards the batch
 * unchanged. The target pipeline's identifier is read from configuration in InitializeAsync and
 * checked there. ExecuteAsync hands the start request to the context's scheduler, which invokes it
 * through the pipeline supervisor grain.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Standard;

public class StartPipelineOperator : BasePipelineOperator
{
    private Options _options;

    /// <summary>
    /// An empty PipelineId, which is also the value when the setting is absent, is reported as a
    /// fatal configuration error.
    /// </summary>
    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>();

        if (_options.PipelineId == Guid.Empty)
        {
            context.FatalError("Invalid pipeline.");
        }

        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, Apache.Arrow.RecordBatch data, CancellationToken cancellationToken)
    {
        var pipeline = _options.PipelineId;

        context.Log.LogTrace($"Scheduling pipeline <{pipeline}>...");

        // The delegate receives a grain factory from the scheduler. Any exception raised while
        // starting the target pipeline is caught and logged as an error and is not rethrown, so a
        // failed start never stops the incoming batch from being forwarded.
        await context.ScheduleAsync(async grainFactory =>
        {
            try
            {
                // Get supervisor grain and execute the target pipeline
                await grainFactory.GetGrain<IPipelineSupervisorGrain>(Guid.Empty).ExecuteAsync(pipeline, new PipelineExecutionOptions(), default);

                context.Log.LogTrace($"Scheduled pipeline <{pipeline}>");
            }
            catch (Exception)
            {
                context.Log.LogError($"Failed to schedule pipeline <{pipeline}>");
            }
        });

        // Forwarding happens after ScheduleAsync returns and does not depend on whether the target
        // pipeline started.
        await context.ForwardAsync(data);
    }

    private class Options
    {
        public Guid PipelineId { get; set; }
    }
}
