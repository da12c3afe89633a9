/*
 * Declares the MQTT client resource trait that grains call to publish messages and subscribe to
 * topics.
 */
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.Mqtt.Models;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Pipeline.Mqtt.Traits;

public interface IMqttClient : IResourceTrait
{
    /// <summary>
    /// AlwaysInterleave lets Orleans run these calls alongside other requests on the same grain.
    /// </summary>
    [AlwaysInterleave]
    Task<MqttPublishMessageResult> PublishAsync(MqttPublishMessageRequest message, CancellationToken cancellationToken);
    /// <summary>
    /// Subscribing yields a broadcast stream id, not the messages themselves.
    /// </summary>
    [AlwaysInterleave]
    Task<BroadcastStreamId> SubscribeAsync(MqttSubscribeRequest subscribeRequest, GrainCancellationToken cancellationToken);
}
