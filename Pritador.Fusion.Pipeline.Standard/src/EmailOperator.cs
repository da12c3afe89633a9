/*
 * Checks the options once at start and builds the subject and body templates only when every check
 * passes; each batch then renders both templates and either sends the e-mail or routes the batch
 * to the failure output. The evaluators stay null after a failed check, which is how each later
 * batch learns that initialization did not succeed. Sending happens in scheduled work, and the
 * batch is emitted on an output only after the send has succeeded or failed.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Standard.Smtp;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Renders the subject and body templates against each batch and sends them as one e-mail to the
/// configured recipients through the selected SMTP resource.
/// </summary>
public class EmailOperator : BasePipelineOperator
{
    public class Options
    {
        public Guid ResourceId { get; set; }
        public string? Sender { get; set; }
        public string[]? Recipients { get; set; }
        public string? SubjectTemplate { get; set; }
        public string? BodyTemplate { get; set; }
    }

    /// <summary>
    /// The values are the output indexes given to EmitAsync: 0 carries batches whose e-mail was
    /// sent, and 1 carries those whose rendering or sending failed.
    /// </summary>
    public enum Selector
    {
        Success = 0,
        Fail = 1
    }

    /// <summary>
    /// How the SMTP resource connects and signs in: None and Plain open a plain connection (only
    /// Plain signs in), Auto lets the client choose from the port, Ssl connects over TLS and Tls
    /// upgrades with STARTTLS.
    /// </summary>
    public enum AuthenticationMode
    {
        None,
        Plain,
        Auto,
        Ssl,
        Tls
    }

    /// <summary>
    /// The failure category the SMTP resource puts in the "errorCode" metadata of its errors.
    /// </summary>
    public enum SmtpSendError
    {
        CommandError,
        ProtocolError,
        AuthenticationError,
        ServiceNotConnected,
        GeneralError,
        Unsupported,
        InvalidConfiguration,
        IoError
    }

    private readonly IExpressionEvaluatorFactory _expressionEvaluatorFactory;
    /// <summary>
    /// Starts as a default instance, so a null configuration keeps these defaults and then fails
    /// the resource id check.
    /// </summary>
    private Options _options = new();

    /// <summary>
    /// Set only when InitializeAsync passes every check; ExecuteAsync reads null here as a failed
    /// initialization.
    /// </summary>
    private IExpressionTemplateEvaluator? Subject { get; set; }
    private IExpressionTemplateEvaluator? Body { get; set; }

    public EmailOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory)
    {
        _expressionEvaluatorFactory = expressionEvaluatorFactory;
    }

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>() ?? _options;

        if (_options.ResourceId == Guid.Empty)
        {
            context.FatalError("E-mail resource must be configured");
            return Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(_options.Sender))
        {
            context.FatalError("E-mail sender must be configured");
            return Task.CompletedTask;
        }

        // The pattern fails for both a null array and an empty one.
        if (_options.Recipients is not { Length: > 0 })
        {
            context.FatalError("No e-mail recipients configured");
            return Task.CompletedTask;
        }

        // A missing template becomes an empty one, so the e-mail can still be sent with an empty
        // subject or body.
        Subject = _expressionEvaluatorFactory.CreateTemplateEvaluator(_options.SubjectTemplate ?? string.Empty);
        Body = _expressionEvaluatorFactory.CreateTemplateEvaluator(_options.BodyTemplate ?? string.Empty);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the rendered text, or null after reporting the error on the context. An
    /// ExpressionException is shown with its displayable message; any other exception gets a
    /// generic message.
    /// </summary>
    private static async Task<string?> RenderAsync(IPipelineOperatorContext context, IExpressionTemplateEvaluator template, RecordBatch data, CancellationToken cancellationToken)
    {
        try
        {
            var result = await template.EvaluateWithDataAsync(data, cancellationToken);
            return result.Content;
        }
        catch (ExpressionException ex)
        {
            context.Error(ex, ex.GetDisplayableMessage());
        }
        catch (Exception ex)
        {
            context.Error(ex, "Encountered an unexpected error while generating the e-mail content");
        }

        return null;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Initialization failed, so the batch is dropped without being emitted on either output.
        if (Subject is null || Body is null)
        {
            return;
        }

        var subject = await RenderAsync(context, Subject, data, cancellationToken);
        // The body is rendered even when the subject failed, so errors from both templates are
        // reported for the batch.
        var body = await RenderAsync(context, Body, data, cancellationToken);

        // A template that failed is reported above and nothing is sent for this batch.
        if (subject is null || body is null)
        {
            await context.EmitAsync(data, Selector.Fail);
            return;
        }

        // Subject and body are captured already rendered; the emit that follows the send runs
        // inside the scheduled work, so downstream steps see the batch only after the send
        // finishes.
        await context.ScheduleAsync(async _ =>
        {
            try
            {
                var smtp = context.GetResourceTrait<ISmtpResource>(_options.ResourceId);

                await smtp!.SendEmailAsync(new EmailMessage
                {
                    Sender = _options.Sender!,
                    Recipients = _options.Recipients!,
                    Subject = subject,
                    Body = body
                }, cancellationToken);

                await context.EmitAsync(data, Selector.Success);
            }
            catch (ApiException ex)
            {
                // The API error's display string goes to the user before the batch is routed to
                // the failure output.
                context.Error(ex, ex.ToDisplayString());

                await context.EmitAsync(data, Selector.Fail);
            }
            catch (Exception ex)
            {
                // The full exception goes only to the log, and the user sees a generic message.
                context.Log.LogError(ex, "Failed to send e-mail due to unexpected error");
                context.Error("Failed to send e-mail due to unexpected error");

                await context.EmitAsync(data, Selector.Fail);
            }
        });
    }
}
