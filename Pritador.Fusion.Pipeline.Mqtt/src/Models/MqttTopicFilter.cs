/*
 * Orleans-serializable topic filter pairing a topic name with QoS text.
 */
using Orleans;

namespace Pritador.Fusion.Pipeline.Mqtt.Models;

[GenerateSerializer]
public class MqttTopicFilter
{
    [Id(0)] public string Name { get; set; }
    [Id(1)] public string QualityOfService { get; set; }
}
