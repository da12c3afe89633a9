/*
 * Connection settings for an MQTT resource, read from configuration and passed to the connection
 * factory.
 */
namespace Pritador.Fusion.Pipeline.Mqtt;

public class MqttResourceOptions
{
    public string? Host { get; set; }

    public int Port { get; set; }
    
    public int Timeout { get; set; }

    public string? ClientId { get; set; }

    public string? Tls { get; set; }

    public MqttAuthOptions? Auth { get; set; }
}
