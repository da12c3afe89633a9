/*
 * Stores a value computed from each incoming batch under a fixed key in the pipeline job's shared
 * memory. InitializeAsync reads the configuration, rejects a blank Key and compiles Value into a
 * template evaluator. It must therefore run before ExecuteAsync, which dereferences both Options
 * and ValueTemplate. ExecuteAsync evaluates the template against the batch, writes the key/value
 * pair through the job grain, and passes the input batch on through Success or Error.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard.Memory
{
    public class MemoryWriteOperator : BasePipelineOperator
    {
        public class Configuration
        {
            public string?  Key     { get; set; }
            public string?  Value   { get; set; }
        }

        public enum Selector
        {
            Success = 0,
            Error   = 1,
        }

        private IExpressionEvaluatorFactory     ExpressionEvaluatorFactory  { get; }
        private IExpressionTemplateEvaluator?   ValueTemplate               { get; set; }
        private Configuration?                  Options                     { get; set; }


        public MemoryWriteOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory)
        {
            ExpressionEvaluatorFactory = expressionEvaluatorFactory;
        }

        public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
        {
            string  key     = Options!.Key!;    // already validated in Init
            string  value   = string.Empty;

            try
            {
                // Only ExpressionException is handled here; any other failure from evaluation
                // propagates out of ExecuteAsync instead of being routed to Error.
                var result = await ValueTemplate!.EvaluateWithDataAsync(data, cancellationToken);

                value = result.Content;

            }
            catch (ExpressionException evaluationError)
            {
                context.Error(evaluationError, $"Error evaluating value: {evaluationError.GetDisplayableMessage()}");
                await context.EmitAsync(data, Selector.Error);
                // Returning skips the write, so a failed evaluation never stores the empty default
                // value.
                return;
            }

            try
            {
                await context.ScheduleAsync(async grainFactory =>
                {
                    await grainFactory
                        .GetGrain<Pritador.Fusion.Infrastructure.Grains.IPipelineJobGrain>(context.JobId)
                        .WriteMemoryAsync(key, value);
                });
                    
                // Success is emitted only after the scheduled write completes; a failure in the
                // write lands in the catch below.
                await context.EmitAsync(data, Selector.Success);
            }
            catch (Exception err)
            {
                context.Error(err, $"Failed to write memory");
                await context.EmitAsync(data, Selector.Error);
            }
        }

        public override Task InitializeAsync(IPipelineOperatorContext context)
        {
            Options = context.Configuration<Configuration>();

            if (String.IsNullOrWhiteSpace(Options.Key))
            {
                context.FatalError($"Key is missing or invalid");
                // Returns before the template is built, so ValueTemplate stays null when Key is
                // rejected.
                return Task.CompletedTask;
            }

            try
            {
                ValueTemplate = ExpressionEvaluatorFactory.CreateTemplateEvaluator(Options.Value);
            }
            catch (ExpressionException configurationError)
            {
                context.FatalError($"Invalid configuration: {configurationError.GetDisplayableMessage()}");
            }

            return Task.CompletedTask;
        }
    }
}
