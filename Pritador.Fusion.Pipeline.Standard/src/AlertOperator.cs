/*
 * Turns each incoming record batch into an alert and sends it to an alert manager grain.
 * Initialization reads the options and compiles the title and message templates once. Execution
 * schedules work that evaluates both templates against the batch, builds the alert and dispatches
 * it, then emits an empty result on the Dispatched selector. Template and dispatch errors are
 * reported through the context rather than thrown.
 */
using Pritador.ExpressionEngine;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Pipeline.Annotations;
using Orleans.Concurrency;

namespace Pritador.Fusion.Pipeline.Standard;

[PipelineOperator("alert")]
public class AlertOperator : BasePipelineOperator
{
  /// <summary>
  /// Set in InitializeAsync, which must run before ExecuteAsync reads Severity and Metadata from
  /// it.
  /// </summary>
  private Options _options = null!;

  private IExpressionEvaluatorFactory ExpressionEvaluatorFactory { get; }
  /// <summary>
  /// Compiled once in InitializeAsync and reused for every batch, as is MessageTemplate.
  /// </summary>
  private IExpressionTemplateEvaluator TitleTemplate { get; set; } = null!;
  private IExpressionTemplateEvaluator MessageTemplate { get; set; } = null!;


  public enum Selector
  {
    Dispatched = 1
  }

  public class Options
  {
    public AlertSeverity Severity { get; set; } = default;
    public string Title { get; set; } = "Alert";
    public string Message { get; set; } = string.Empty;
    public IDictionary<string, string>? Metadata { get; set; }
  }

  public AlertOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory)
  {
    ExpressionEvaluatorFactory = expressionEvaluatorFactory;
  }

  public override Task InitializeAsync(IPipelineOperatorContext context)
  {
    _options = context.Configuration<Options>();

    try
    {
      // If the title fails to compile, the message template is not attempted and the failure is
      // reported as fatal with the expression's display message.
      TitleTemplate = ExpressionEvaluatorFactory.CreateTemplateEvaluator(_options.Title);
      MessageTemplate = ExpressionEvaluatorFactory.CreateTemplateEvaluator(_options.Message);
    }
    catch (ExpressionException e)
    {
      context.FatalError($"Invalid configuration: {e.GetDisplayableMessage()}");
    }

    return Task.CompletedTask;
  }

  public override async Task ExecuteAsync(IPipelineOperatorContext context, Apache.Arrow.RecordBatch data,
                                          CancellationToken cancellationToken)
  {
    await context.ScheduleAsync(async grainFactory =>
    {
      try
      {
        // Every alert goes to the single manager grain keyed by the empty Guid, and each dispatch
        // gets a new alert id.
        var alertGrain = grainFactory.GetGrain<IAlertManagerGrain>(Guid.Empty);
        var id = Guid.NewGuid();

        // Returns null after reporting an evaluation error, so the caller treats null as a reason
        // to skip this alert.
        async ValueTask<ExpressionTemplateResult?> TemplateEvaluateItemAsync(IExpressionTemplateEvaluator expressionEvaluator, string itemName)
        {
          try
          {
            return await expressionEvaluator.EvaluateWithDataAsync(data, cancellationToken);
          }
          catch (ExpressionException e)
          {
            context.Error(e, $"Encounterd an error while evaluating the '{itemName}' template: {e.GetDisplayableMessage()}");
          }

          return null;
        }

        // The && short-circuits, so the message is evaluated only when the title gave a non-null
        // result, and nothing is dispatched unless both did.
        if (await TemplateEvaluateItemAsync(TitleTemplate, "Title") is {} title &&
            await TemplateEvaluateItemAsync(MessageTemplate, "Message") is {} message)
        {
          var alert = new AlertBuilder()
                      .Id(id)
                      .Severity(_options.Severity)
                      .Title(title.Content)
                      .Message(message.Content)
                      .Metadata(_options.Metadata)
                      .Build();

          // AsImmutable wraps the alert in Orleans' Immutable so the grain call can pass it
          // without copying.
          await alertGrain.DispatchAsync(alert.AsImmutable(), cancellationToken);
        }
      }
      catch (Exception e)
      {
        // Catches anything else raised inside the scheduled work, such as a failed dispatch, so it
        // is reported instead of escaping.
        context.Error(e, "Encounterd an unhandled exception");
      }
    });

    // Emitted with no data whether or not an alert was actually built or sent.
    await context.EmitAsync(null, Selector.Dispatched);
  }
}
