using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// Request model for testing a Modbus connection.
    /// </summary>
    public class TestConnectionRequest
    {
        /// <summary>
        /// Configuration for the Modbus resource connection.
        /// </summary>
        [JsonPropertyName("resourceConfig")]
        public ModbusResourceConfiguration ResourceConfig { get; set; }
    }
}
