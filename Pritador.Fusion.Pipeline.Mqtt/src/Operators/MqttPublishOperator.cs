/*
 * Publishes one MQTT message for each incoming record batch through the IMqttClient trait of the
 * configured resource. The Success port gets the input batch unchanged, and the Error port gets a
 * one-row batch with ReasonCode, ReasonString and PacketIdentifier columns. InitializeAsync
 * compiles the Payload option into a template evaluator once and keeps it in PayloadTemplate, and
 * every ExecuteAsync call then reuses it. ContentType picks the payload: octet-stream, the
 * default, decodes Payload as base64 and ignores the record data, while any other type renders the
 * template against the batch and encodes it as UTF-8. Only a missing configuration or topic is
 * fatal, and failures while building or publishing become Error rows.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Mqtt.Models;
using Pritador.Fusion.Pipeline.Mqtt.Traits;
using Microsoft.Extensions.Logging;
using System.Text;

namespace Pritador.Fusion.Pipeline.Mqtt.Operators;

public class MqttPublishOperator : BasePipelineOperator
{
    /// <summary>
    /// Output ports: Success carries the original batch, and Error carries a one-row failure batch
    /// whose columns are the same on every failure path.
    /// </summary>
    public enum Selector
    {
        Success = 0,
        Error = 1
    }
    /// <summary>
    /// Payload holds base64 bytes when ContentType is null or octet-stream, and an expression
    /// template otherwise; Resource names the resource whose IMqttClient trait publishes.
    /// </summary>
    public class Options
    {
        public Guid Resource { get; set; }
        public string Topic { get; set; }
        public string? ContentType { get; set; }
        public string? QualityOfService { get; set; }
        public uint? SubscriptionIdentifier { get; set; }
        public bool Retain { get; set; }
        public string? Payload { get; set; }
        public IDictionary<string, string>? UserProperties { get; set; }
    }
    private IExpressionEvaluatorFactory ExpressionEvaluatorFactory { get; }
    /// <summary>
    /// Stays null when Payload is blank or fails to compile, and GenerateStringPayloadAsync then
    /// yields an empty string instead of evaluating.
    /// </summary>
    private IExpressionTemplateEvaluator? PayloadTemplate { get; set; }
    public MqttPublishOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory)
    {
        ExpressionEvaluatorFactory = expressionEvaluatorFactory;
    }
    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        var options = context.Configuration<Options>();

        if (options == null)
        {
            context.FatalError("MQTT Publish must be configured");
            return Task.CompletedTask;
        }

        // The template is compiled whatever the ContentType is, so a parse failure here is fatal
        // in binary mode too.
        if (!string.IsNullOrWhiteSpace(options.Payload))
        {
            try
            {
                PayloadTemplate = ExpressionEvaluatorFactory.CreateTemplateEvaluator(options.Payload, null);
            }
            catch (ExpressionException ex)
            {
                context.FatalError($"Invalid payload template: {ex.GetDisplayableMessage()}");
                return Task.CompletedTask;
            }
            catch (FormatException)
            {
                // A FormatException gets a fixed message, because its text is not passed on to the
                // user.
                context.FatalError($"Failed to parse payload template. One or more expressions are invalid.");
                return Task.CompletedTask;
            }
        }

        return Task.CompletedTask;
    }
    async public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options = context.Configuration<Options>();

        if (options == null)
        {
            context.FatalError("MQTT Publish configuration is required");
            return;
        }

        // The topic is checked on each execution rather than at initialization, and a null or
        // empty topic stops the operator.
        if (string.IsNullOrEmpty(options.Topic))
        {
            context.FatalError("MQTT Publish topic is required");
            return;
        }

        // The trait is resolved outside the try block, so a failure here is not turned into an
        // Error row.
        var mqttClient = context.GetResourceTrait<IMqttClient>(options.Resource);

        try
        {
            // An ApiException raised while building the payload is turned into an error batch below.
            var request = await GeneratePayloadAsync(context, options, data, cancellationToken);

            var result = await mqttClient.PublishAsync(request, cancellationToken);

            if (result.Success)
            {
                await context.EmitAsync(data, Selector.Success);
            }
            else
            {
                // One-row error batch built from the broker result: a null ReasonString becomes ""
                // and a null PacketIdentifier becomes 0, so a rejection with code 5 and no packet
                // id yields (5, "", 0).
                var errorResult = new RecordBatch.Builder().Append("ReasonCode", false, x => x.Int32(array => array.Append(result.ReasonCode)))
                                                           .Append("ReasonString", false, x => x.String(array => array.Append(result.ReasonString ?? string.Empty)))
                                                           .Append("PacketIdentifier", false, x => x.UInt16(array => array.Append(result.PacketIdentifier ?? default)))
                                                           .Build();
                await context.EmitAsync(errorResult, Selector.Error);
            }
        }
        catch (ApiException ex)
        {
            // No publish result exists here, so ReasonCode and PacketIdentifier are 0 and
            // ReasonString carries the exception message, such as the base64 error from
            // GenerateBinaryPayload; this path does not log.
            var errorResult = new RecordBatch.Builder().Append("ReasonCode", false, x => x.Int32(array => array.Append(0)))
                                                .Append("ReasonString", false, x => x.String(array => array.Append(ex.Message ?? string.Empty)))
                                                .Append("PacketIdentifier", false, x => x.UInt16(array => array.Append((ushort)0)))
                                                .Build();
            await context.EmitAsync(errorResult, Selector.Error);
        }
        catch (Exception ex)
        {
            // This catch also takes OperationCanceledException, so cancellation is logged and
            // emitted as an Error row instead of being rethrown.
            context.Log.LogError(ex, "Failed to publish MQTT message: Unexpected error");
            var errorResult = new RecordBatch.Builder().Append("ReasonCode", false, x => x.Int32(array => array.Append(0)))
                                                .Append("ReasonString", false, x => x.String(array => array.Append(ex.Message ?? string.Empty)))
                                                .Append("PacketIdentifier", false, x => x.UInt16(array => array.Append((ushort)0)))
                                                .Build();
            await context.EmitAsync(errorResult, Selector.Error);
        }
    }

    async private Task<MqttPublishMessageRequest> GeneratePayloadAsync(IPipelineOperatorContext context, Options options, RecordBatch recordBatch, CancellationToken cancellationToken)
    {
        // The comparison below is exact and case-sensitive, so "Application/Octet-Stream" takes
        // the template branch, while a null ContentType defaults to binary mode.
        var contentType = options.ContentType ?? "application/octet-stream";
        var request = new MqttPublishMessageRequest
        {
            ContentType = contentType,
            QualityOfService = options.QualityOfService,
            Retain = options.Retain,
            SubscriptionIdentifier = options.SubscriptionIdentifier,
            Topic = options.Topic,
            UserProperties = options.UserProperties
        };
        
        if(contentType == "application/octet-stream")
        {
            // Attempt to decode from base64 into raw bytes
            var content = GenerateBinaryPayload(options);
            if(content.Length == 0)
            {
                // Warn the user in the log that they are sending a zero-length payload.
                context.Warning("Sending empty payload. Check payload template in configuration if this was unintended.");
            }
            request.Content = content;
        }
        else
        {
            // Run payload template against record batch and get result as a string
            var stringContent = await GenerateStringPayloadAsync(recordBatch, cancellationToken);
            // The template output is encoded as UTF-8 bytes, so a rendered "é" becomes two content
            // bytes.
            request.Content = System.Text.Encoding.UTF8.GetBytes(stringContent);
        }

        return request;
    }

    /// <summary>
    /// Evaluates the compiled template against the whole batch. Every evaluation failure is
    /// rethrown as an ApiException with code 00004, so ExecuteAsync sends it to the Error port
    /// rather than logging it as unexpected.
    /// </summary>
    async private Task<string> GenerateStringPayloadAsync(RecordBatch recordBatch, CancellationToken cancellationToken)
    {
        if (PayloadTemplate == null)
        {
            return string.Empty;
        }

        try
        {
            var result = await PayloadTemplate.EvaluateWithDataAsync(recordBatch, cancellationToken);
            // A null rendered result is treated like an empty template and gives an empty payload.
            return result.Content ?? string.Empty;
        }
        catch (ExpressionException ex)
        {
            throw ApiExceptionFactory.CreateNew(x =>
            {
                x.Code("00004").Message($"Payload contains an invalid or unrecognized expression: {ex.GetDisplayableMessage()}");
            });
        }
        catch (Exception ex)
        {
            throw ApiExceptionFactory.CreateNew(x =>
            {
                x.Code("00004").Message($"Unexpected error trying to generate payload: {ex.Message}");
            });
        }
    }

    /// <summary>
    /// Decodes the configured Payload as base64 and never looks at the record data, so every batch
    /// publishes the same bytes; for example "AQI=" yields the two bytes 1 and 2. A null Payload
    /// and an empty string both give zero bytes, which triggers the warning in
    /// GeneratePayloadAsync.
    /// </summary>
    private byte[] GenerateBinaryPayload(Options options)
    {
        try
        {
            if (options.Payload == null)
            {
                return System.Array.Empty<byte>();
            }
            return Convert.FromBase64String(options.Payload);
        }
        catch (ArgumentNullException)
        {
            throw ApiExceptionFactory.CreateNew(x =>
            {
                x.Code("00003").Message("Payload data is empty or missing");
            });
        }
        catch (FormatException)
        {
            throw ApiExceptionFactory.CreateNew(x =>
            {
                // Uses the same code 00004 as template failures, so the code alone does not tell a
                // base64 error from an expression error.
                x.Code("00004").Message("Payload binary data is not Base64 encoded, or is in an unrecognized format");
            });
        }
    }
}
