/*
 * Defines a shared constant naming the MQTT client resource.
 */
namespace Pritador.Fusion.Pipeline.Mqtt;

public static class MqttConstants
{
    public const string MqttClientResource = "mqtt/client";
}
