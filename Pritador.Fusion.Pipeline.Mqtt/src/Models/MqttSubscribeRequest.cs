/*
 * Orleans-serializable request listing the topic filters for one subscription.
 */
using System.Collections.Generic;
using Orleans;

namespace Pritador.Fusion.Pipeline.Mqtt.Models;

[GenerateSerializer]
public class MqttSubscribeRequest
{
    [Id(0)] public required IReadOnlyList<MqttTopicFilter> TopicFilters { get; set; }
    /// <summary>
    /// May be left null when no identifier is given.
    /// </summary>
    [Id(1)] public uint? SubscriptionId { get; set; }
}
