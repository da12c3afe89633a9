/*
 * Writes one log message per record batch and passes the batch on unchanged. InitializeAsync reads
 * the options and compiles the message template once, and ExecuteAsync evaluates that template
 * against each incoming batch, reports the text at the configured level and then forwards the
 * batch.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class LogOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory) : BasePipelineOperator
{
    private Options _options = null!;
    
    private IExpressionEvaluatorFactory ExpressionEvaluatorFactory { get; } = expressionEvaluatorFactory;
    private IExpressionTemplateEvaluator MessageTemplate { get; set; } = null!;

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        // Missing configuration falls back to the defaults in Options, which are level "info" and
        // an empty template.
        _options = context.Configuration<Options>() ?? new Options();

        
        try
        {
            MessageTemplate = ExpressionEvaluatorFactory.CreateTemplateEvaluator(_options.Template);
        }
        catch (ExpressionException ex)
        {
            context.FatalError(@$"Invalid configuration: {ex.GetDisplayableMessage()}");
        }
        
        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch recordBatch, CancellationToken cancellationToken)
    {
        try
        {
            // The template is evaluated with the batch as its data, so the message can differ from
            // batch to batch.
            var message = (await MessageTemplate.EvaluateWithDataAsync(recordBatch, cancellationToken)).Content;

            // Levels are matched case-sensitively, so "Info" or "WARN" fall through to the default
            // branch.
            switch (_options.Level)
            {
                case "info":
                    context.Info(message);
                    break;
                case "warn":
                    context.Warning(message);
                    break;
                case "error":
                    context.Error(message);
                    break;
                case "fatal":
                    context.FatalError(message);
                    break;
                default:
                    // An unknown level is reported as a warning, and the message is still logged
                    // at info.
                    context.Warning($"An invalid log level was chosen: {_options.Level}");
                    context.Info(message);
                    break;
            }
        }
        catch (ExpressionException ex)
        {
            context.Error(ex, ex.GetDisplayableMessage());
        }
        catch (Exception ex)
        {
            context.Error(ex, @$"Failed to log message.");
        }

        // Forwarding sits outside the try block, so the batch moves on even when evaluating or
        // logging the message failed.
        await context.ForwardAsync(recordBatch);
    }

    private class Options
    {
        public string Level { get; set; } = "info";
        public string Template { get; set; } = String.Empty;
    }
}
