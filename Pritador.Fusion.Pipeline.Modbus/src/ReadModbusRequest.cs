using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// Defines the ReadRequest.
    /// </summary>
    public class ReadModbusRequest
    {
        /// <summary>
        /// Gets or sets the nodes.
        /// </summary>
        [JsonPropertyName("items")]
        public ModbusItem[] Items { get; set; } = [];
    }
}
