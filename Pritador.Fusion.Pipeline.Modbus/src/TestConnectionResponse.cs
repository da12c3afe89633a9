using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// Response model for testing a Modbus connection.
    /// </summary>
    public class TestConnectionResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// The messages of the errors the connection test reported.
        /// </summary>
        [JsonPropertyName("errors")]
        public string[] Errors { get; set; } = Array.Empty<string>();
    }
}
