using Apache.Arrow.Types;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// Request model for a timed test of one Modbus function on Length items from Address.
    /// </summary>
    public class ModbusFunctionTestRequest
    {
        [JsonPropertyName("function")]
        public ModbusFunction Function { get; set; }

        [JsonPropertyName("dataType")]
        public ArrowTypeId DataType { get; set; }

        [JsonPropertyName("address")]
        public int Address { get; set; }

        [JsonPropertyName("length")]
        public int Length { get; set; }

        /// <summary>
        /// Required for string items.
        /// </summary>
        [JsonPropertyName("stringLength")]
        public int? StringLength { get; set; }

        /// <summary>
        /// The value to write; required for write functions.
        /// </summary>
        [JsonPropertyName("value")]
        public string? Value { get; set; }
    }
}
