using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// Defines the WriteRequest.
    /// </summary>
    public class WriteModbusRequest
    {
        /// <summary>
        /// Gets or sets the nodes.
        /// </summary>
        [JsonPropertyName("items")]
        public ModbusValueItem[] Items { get; set; } = [];
    }
}
