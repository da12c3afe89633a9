using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// Defines a model used when performing a modbus write operation.
    /// </summary>
    public class ModbusValueItem: ModbusItem
    {
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        [JsonPropertyName("value")]
        public string Value { get; set; }
    }
}
