/*
 * Sends an SMS whose text is rendered from each incoming record batch. InitializeAsync checks that
 * a resource and recipient IDs are configured and builds an expression template evaluator from the
 * message template. ExecuteAsync renders the template against the batch, and an empty or failed
 * render only produces a warning. Otherwise it schedules the send through the context, resolving
 * an SMS client trait from the configured resource, and re-emits the unchanged batch on Success
 * after sending or on Fail when sending throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Standard.Sms;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Standard;

public class SmsOperator : BasePipelineOperator
{
    public class Options
    {
        /// <summary>
        /// Guid.Empty is treated as unconfigured and is fatal in InitializeAsync.
        /// </summary>
        public Guid ResourceId { get; set; }
        /// <summary>
        /// Passed as the message's recipients; must be non-empty for a template evaluator to be
        /// created.
        /// </summary>
        public Guid[]? SelectedIds { get; set; }
        public string? MessageTemplate { get; set; }
    }

    public enum Selector
    {
        Success = 0,
        Fail = 1
    }

    private readonly IExpressionEvaluatorFactory _expressionEvaluatorFactory;
    /// <summary>
    /// Starts as a default instance so it stays non-null if the context returns no configuration.
    /// </summary>
    private Options _options;

    private IExpressionTemplateEvaluator? Template { get; set; }

    public SmsOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory)
    {
        _expressionEvaluatorFactory = expressionEvaluatorFactory;

        _options = new();
    }

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>() ?? _options;

        if (_options.ResourceId == Guid.Empty)
        {
            context.FatalError("SMS resource must be configured");
            return Task.CompletedTask;
        }

        // A null or empty SelectedIds returns before Template is set, so Template! in
        // GenerateMessageAsync fails and is caught there, and nothing is sent.
        if (_options.SelectedIds == null || _options.SelectedIds.Length == 0)
        {
            context.Error($"No phone numbers selected");
            return Task.CompletedTask;
        }

        // create the expression template evaluator
        Template = _expressionEvaluatorFactory.CreateTemplateEvaluator(_options.MessageTemplate ?? String.Empty);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns an empty string after reporting the error on any failure, which ExecuteAsync treats
    /// as nothing to send.
    /// </summary>
    private async Task<string> GenerateMessageAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        try
        {
            var result = await Template!.EvaluateWithDataAsync(data, cancellationToken);
            return result.Content;
        }
        catch (ExpressionException ex)
        {
            context.Error(ex, ex.GetDisplayableMessage());
        }
        catch (Exception ex)
        {
            context.Error(ex, "Encountered an unexpected error while generating the message content");
        }

        return string.Empty;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var message = await GenerateMessageAsync(context, data, cancellationToken);

        // Whitespace-only text is also skipped, and nothing is emitted for this batch.
        if (string.IsNullOrWhiteSpace(message))
        {
            context.Warning("SMS message is empty and will not be delivered");
            return;
        }

        // The send and the emit run later in the delegate handed to ScheduleAsync, not inline in
        // this call.
        await context.ScheduleAsync(async grainFactory =>
        {
            try
            {
                // The client trait is resolved on each send from the configured resource ID.
                var smsClient = context.GetResourceTrait<ISmsClient>(_options.ResourceId);

                var smsMessage = new SmsMessage
                {
                    Text = message,
                    Recipients = _options.SelectedIds ?? System.Array.Empty<Guid>()
                };

                // Uses the token captured from ExecuteAsync, so cancelling that call can stop the
                // scheduled send.
                await smsClient.SendSmsAsync(smsMessage, cancellationToken);

                await context.EmitAsync(data, Selector.Success);
            }
            catch (ApiException ex)
            {
                // API failures are shown via ToDisplayString; both failure paths re-emit the
                // original batch on Fail so downstream operators can route it.
                context.Error(ex, ex.ToDisplayString());

                await context.EmitAsync(data, Selector.Fail);
            }
            catch (Exception ex)
            {
                context.Log.LogError(ex, "Failed to send SMS to one or more recipients due to unexpected error");
                context.Error($"Failed to send SMS to one or more recipients due to unexpected error");

                await context.EmitAsync(data, Selector.Fail);
            }
        });
    }
}
