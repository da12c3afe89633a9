/*
 * Subscribes to unsolicited PLC messages through the IPlcUnsolicitedMessageListener trait of a
 * configured resource and turns each one into a one-row record batch. The listener's
 * SubscribeAsync hands back a stream id, and the operator reads that stream until the pipeline
 * token cancels it or the subscription ends. Errors on a single message are logged and the loop
 * goes on to the next message. Listening is emitted before subscribing and Done after the loop. In
 * between, the listener subscription is cancelled through its own grain token source.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;
using Orleans;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;

public class PlcUnsolicitedMessagesOperator : BasePipelineOperator
{
    /// <summary>
    /// Output selectors: Listening is emitted once before subscribing, MessageReceived once per
    /// converted message and Done once when the method finishes.
    /// </summary>
    public enum Selector
    {
        Listening,
        Done,
        MessageReceived,
        Error
    }

    /// <summary>
    /// Casts the untyped Values to the CLR array matching DataType and builds a flat Arrow array,
    /// which ToListArray turns into the value column. A Values object of the wrong array type
    /// throws InvalidCastException, and an unlisted type throws ArgumentException; ExecuteAsync's
    /// per-message catch logs both.
    /// </summary>
    private static ListArray BuildArray(UnsolicitedMessage message)
    {
        var value = message.Values;

        // Binary is the odd case: the whole byte array becomes one binary element, whereas the
        // other types append one entry per array element.
        IArrowArrayBuilder builder = message.DataType switch
        {
            ArrowTypeId.Int8 => new Int8Array.Builder().AppendRange((sbyte[])value),
            ArrowTypeId.Int16 => new Int16Array.Builder().AppendRange((short[])value),
            ArrowTypeId.Int32 => new Int32Array.Builder().AppendRange((int[])value),
            ArrowTypeId.Int64 => new Int64Array.Builder().AppendRange((long[])value),
            ArrowTypeId.UInt8 => new UInt8Array.Builder().AppendRange((byte[])value),
            ArrowTypeId.UInt16 => new UInt16Array.Builder().AppendRange((ushort[])value),
            ArrowTypeId.UInt32 => new UInt32Array.Builder().AppendRange((uint[])value),
            ArrowTypeId.UInt64 => new UInt64Array.Builder().AppendRange((ulong[])value),
            ArrowTypeId.Float => new FloatArray.Builder().AppendRange((float[])value),
            ArrowTypeId.Double => new DoubleArray.Builder().AppendRange((double[])value),
            ArrowTypeId.Binary => new BinaryArray.Builder().Append(((byte[])value).AsSpan()),
            ArrowTypeId.String => new StringArray.Builder().AppendRange((string[])value, null),

            _ => throw new ArgumentException($"Unsupported unsolicited message data type <{message.DataType}>")
        };

        return builder.Build().ToListArray();
    }

    /// <summary>
    /// Configuration: ResourceId picks the resource whose listener trait is used, and Tags are
    /// passed as the subscription filters.
    /// </summary>
    public class Options
    {
        public Options()
        {
            // An empty Tags array means no filtering, which ExecuteAsync warns about.
            Tags = System.Array.Empty<Guid>();
        }

        public Guid ResourceId { get; set; }

        public Guid[] Tags { get; set; }
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Subscribes to unsolicited messages from a Traits.IPlcUnsolicitedMessageListener

        using (var subscriptionCancellationTokenSource = new GrainCancellationTokenSource())
        {
            // A missing configuration falls back to defaults, that is, an empty ResourceId and no
            // tag filters.
            var options = context.Configuration<Options>() ?? new Options();
            var listener = context.GetResourceTrait<IPlcUnsolicitedMessageListener>(options.ResourceId);

            if (options.Tags.Length == 0)
                context.Warning("No filters are configured. All unsolicited messages received from any source will be processed");

            try
            {
                var subscription = new UnsolicitedMessageSubscription { Filters = options.Tags };

                await context.EmitAsync(PipelineConstants.EmptyRecordBatch, Selector.Listening);

                // The grain token is separate from the pipeline cancellationToken and ends only
                // the listener side of the subscription.
                var broadcastStreamId = await listener.SubscribeAsync(subscription, subscriptionCancellationTokenSource.Token);
                var broadcastStream = context.GetStream<UnsolicitedMessage>(broadcastStreamId);

                // Ends when the pipeline token is cancelled, which surfaces as
                // OperationCanceledException, or when the broadcast stream stops.
                await foreach (var message in broadcastStream.SubscribeAsync(cancellationToken))
                {
                    try
                    {
                        // Error messages are only logged, and nothing is emitted for them.
                        if (message.IsError)
                        {
                            context.Error("Got an error while receiving an unsolicited message: {0}", message.ErrorMessage);
                            continue;
                        }

                        // Each batch starts with SenderIp and SenderPort, each holding one value,
                        // so the batch has a single row.
                        var recordBatchBuilder = new RecordBatch.Builder().Append(
                            "SenderIp", false, b => b.String(sb => sb.Append(message.SenderIp))
                        ).Append(
                            "SenderPort", false, b => b.Int32(sb => sb.Append(message.SenderPort))
                        );

                        // Both branches add the same trailing columns and append nulls for fields
                        // their kind does not carry. Any other Kind value falls through, and only
                        // the two sender columns are emitted.
                        switch (message.Kind)
                        {
                            case UnsolicitedMessageKind.Generic:
                            {
                                // For Generic messages, Values holds the raw CIP payload as one
                                // byte array, stored as a single binary entry.
                                var recordBatchMessage = (byte[])message.Values;
                                var binaryArray = new BinaryArray.Builder().Append(recordBatchMessage.AsSpan()).Build();

                                recordBatchBuilder.Append(
                                    "Type", false, static b => b.String(static v => v.Append("CIP Generic"))
                                ).Append(
                                    "TagName", false, static b => b.String(static v => v.AppendNull())
                                ).Append(
                                    "Value", false, static b => b.Int32(static v => v.AppendNull())
                                ).Append(
                                    "Service", false, x => x.Int32(v => v.Append(message.Service))
                                ).Append(
                                    "Class", false, x => x.Int32(v => v.Append(message.ClassId))
                                ).Append(
                                    "Instance", false, x => x.Int32(v => v.Append(message.InstanceId))
                                ).Append(
                                    "Attribute", false, x => x.Int32(v => v.Append(message.AttributeId))
                                ).Append(
                                    "Payload", false, binaryArray
                                );

                                break;
                            }

                            case UnsolicitedMessageKind.DataTableWrite:
                            // Unknown messages are shaped exactly like data table writes,
                            // including the Type label.
                            case UnsolicitedMessageKind.Unknown:
                            {
                                var listArray = BuildArray(message);
                                // Prevents a tag name from colliding with a fixed column. For
                                // example, a tag called "TagName" yields a column "TagName_value",
                                // while a tag "Speed" keeps "Speed" as its column name.
                                var valueName = new[] { "SenderIp", "SenderPort", "TagName" }.Contains(message.TagName)
                                    ? message.TagName + "_value"
                                    : message.TagName;

                                recordBatchBuilder.Append(
                                    "Type", false, static b => b.String(static v => v.Append("CIP Data Table Write"))
                                ).Append(
                                    "TagName", false, b => b.String(sb => sb.Append(message.TagName))
                                ).Append(
                                    valueName, false, listArray
                                ).Append(
                                    "Service", false, static x => x.Int32(static v => v.AppendNull())
                                ).Append(
                                    "Class", false, static x => x.Int32(static v => v.AppendNull())
                                ).Append(
                                    "Instance", false, static x => x.Int32(static v => v.AppendNull())
                                ).Append(
                                    "Attribute", false, static x => x.Int32(static v => v.AppendNull())
                                ).Append(
                                    "Payload", false, static x => x.Binary(static v => v.AppendNull())
                                );

                                break;
                            }
                        }

                        var returnMessage = recordBatchBuilder.Build();

                        await context.EmitAsync(returnMessage, Selector.MessageReceived);
                    }
                    catch (Exception ex)
                    {
                        // Logged without rethrowing, so one unconvertible message does not stop
                        // the subscription loop.
                        context.Error(ex, "Unexpected error while processing unsolicited message.");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // If the pipeline token was not cancelled, the cancellation came from the
                // subscription side, so it is reported as an error. A normal pipeline stop is
                // silent.
                if (!cancellationToken.IsCancellationRequested)
                    context.Error("Subscription to unsolicited message resource was ended. It's possible the resource has been deleted.");
            }
            catch (Exception ex)
            {
                context.Error(ex, "Encountered an unexpected error.");
            }
            finally
            {
                // Runs on every exit path, so the listener subscription is released before Done is
                // emitted.
                await subscriptionCancellationTokenSource.Cancel();
            }

            // Done is sent with a null batch, even after errors.
            await context.EmitAsync((RecordBatch)null!, Selector.Done);
        }
    }
}
