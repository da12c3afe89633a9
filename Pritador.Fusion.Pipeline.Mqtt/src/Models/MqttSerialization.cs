/*
 * Maps a text quality-of-service setting to the MQTTnet QoS level, as an extension method on a
 * nullable string.
 */
using MQTTnet.Protocol;
using Orleans;

namespace Pritador.Fusion.Pipeline.Mqtt.Models;

public static class MqttSerialization
{
    public static MqttQualityOfServiceLevel GetQosLevel(this string? qualityOfService)
    {
        switch (qualityOfService)
        {
            case "at-most-once":
                return MqttQualityOfServiceLevel.AtMostOnce;
            case "at-least-once":
                return MqttQualityOfServiceLevel.AtLeastOnce;
            case "exactly-once":
                return MqttQualityOfServiceLevel.ExactlyOnce;
            // Null, unrecognised or differently cased text falls back to at-most-once.
            default:
                return MqttQualityOfServiceLevel.AtMostOnce;
        }
    }
}
