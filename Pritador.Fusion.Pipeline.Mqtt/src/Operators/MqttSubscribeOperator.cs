/*
 * Long-running subscriber that checks the resource and the topic filters, asks the IMqttClient
 * trait of the resource to subscribe, and receives a stream id. It then reads the broadcast stream
 * of MqttMessage values and emits one single-row batch for each message to Success until the
 * enumeration ends or the token is cancelled. The input batch is forwarded, to Error, only when no
 * valid topic filter exists. A separate GrainCancellationTokenSource goes with the subscribe call
 * and is cancelled in finally on every exit from the try block.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.Mqtt.Models;
using Pritador.Fusion.Pipeline.Mqtt.Traits;
using Orleans;

namespace Pritador.Fusion.Pipeline.Mqtt.Operators;

public class MqttSubscribeOperator : BasePipelineOperator
{
    public enum Selector
    {
        Success = 0,
        Error = 1
    }
    public class TopicFilter
    {
        public string Name { get; set; }
        public string QualityOfService { get; set; }
    }
    public class Options
    {
        public Guid Resource { get; set; }

        public List<TopicFilter> Topics { get; set; }

        public uint? SubscriptionIdentifier { get; set; }
    }

    private IBroadcastStreamFactory broadcastStreamFactory;

    public MqttSubscribeOperator(IBroadcastStreamFactory broadcastStreamFactory)
    {
        this.broadcastStreamFactory = broadcastStreamFactory;
    }

    /// <summary>
    /// A filter counts as valid only when its name is not blank; QualityOfService is not checked
    /// and is passed through unchanged.
    /// </summary>
    private static bool IsValidTopic(TopicFilter topicFilter)
    {
        return !string.IsNullOrWhiteSpace(topicFilter.Name);
    }

    async public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // A missing configuration becomes an empty Options, so Resource is Guid.Empty and the
        // first fatal check catches it.
        var options = context.Configuration<Options>() ?? new Options();
        var resourceId = options.Resource;

        if (resourceId == Guid.Empty)
        {
            context.FatalError("MQTT resource is invalid or missing and is required.");
            return;
        }

        // This confirms the resource exists before its trait is resolved.
        if (await context.GetResourceAsync(resourceId) == null)
        {
            context.FatalError("MQTT resource is invalid or missing");
            return;
        }

        // The "!= true" comparison also catches a null Topics list, and a list like [{Name:" "}]
        // fails because Any finds nothing valid; the input goes to Error without stopping the
        // operator.
        if (options.Topics?.Any(IsValidTopic) != true)
        {
            // Emit data to the error port
            context.Error("At least one topic filter must be specified.");
            await context.EmitAsync(data, Selector.Error);
            return;
        }

        // Its token goes only to SubscribeAsync, while the stream loop below uses the operator's
        // cancellationToken.
        using var cancellationTokenSource = new GrainCancellationTokenSource();
        try
        {
            var mqttClient = context.GetResourceTrait<IMqttClient>(options.Resource);
            // Only filters that pass the validity check above are sent.
            var topicFilters = (options.Topics ?? Enumerable.Empty<TopicFilter>()).Where(IsValidTopic);
            var streamId = await mqttClient.SubscribeAsync(new()
            {
                TopicFilters = topicFilters.Select(x => new MqttTopicFilter
                {
                    Name = x.Name,
                    QualityOfService = x.QualityOfService
                }).ToArray(),
                SubscriptionId = options.SubscriptionIdentifier
            }, cancellationTokenSource.Token);

            var broadcastStream = broadcastStreamFactory.GetStream<MqttMessage>(streamId);

            // The loop keeps the operator running for as long as the stream yields messages or
            // until cancellationToken fires.
            await foreach (var value in broadcastStream.SubscribeAsync(cancellationToken))
            {
                // Only the ContentType column is marked nullable, and the Content bytes are
                // appended from the message's ArraySegment through its span.
                var recordBatch = new RecordBatch.Builder().Append("ClientId", false, x => x.String(v => v.Append(value.ClientId)))
                                                           .Append("Topic", false, x => x.String(v => v.Append(value.Topic)))
                                                           .Append("ContentType", true, x => x.String(v => v.Append(value.ContentType)))
                                                           .Append("Content", false, x => x.Binary(v => v.Append(value.Content.AsSpan())))
                                                           .Build();

                await context.EmitAsync(recordBatch, Selector.Success);
            }
        }
        finally
        {
            // This runs whether the loop ends normally, through cancellation or with an exception.
            await cancellationTokenSource.Cancel();
        }
    }
}
