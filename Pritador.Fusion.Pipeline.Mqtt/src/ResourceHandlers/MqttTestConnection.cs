using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Mqtt.ResourceHandlers;

/// <summary>
/// Request and response shapes for the "testConnection" command: the broker settings to try, and
/// whether a connection could be made with them.
/// </summary>
public static class MqttTestConnection
{
    public class Request
    {
        [JsonPropertyName("options")]
        public MqttResourceOptions? Options { get; set; }
    }

    public class Response
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// The errors joined with commas; empty when the connection succeeded.
        /// </summary>
        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;
    }
}
