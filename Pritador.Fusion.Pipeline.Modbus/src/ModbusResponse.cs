using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// Response model for the read and write commands: the device state and one result per item.
    /// </summary>
    public class ModbusResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; } = string.Empty;

        [JsonPropertyName("results")]
        public ModbusItemResult[] Results { get; set; } = Array.Empty<ModbusItemResult>();
    }
}
