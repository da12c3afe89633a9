/*
 * JSON shape of one item's outcome; Name, Value and Address start as empty strings so they
 * serialize as "" when unset, while Length and ErrorMessage stay null.
 */
using Apache.Arrow.Types;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// The outcome for one item, with its value formatted as text.
    /// </summary>
    public class ModbusItemResult
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("value")]
        public string Value { get; set; } = string.Empty;

        [JsonPropertyName("address")]
        public string Address { get; set; } = string.Empty;

        [JsonPropertyName("dataType")]
        public ArrowTypeId DataType { get; set; }

        [JsonPropertyName("length")]
        public int? Length { get; set; }

        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Null unless a caller sets it; nothing here ties it to Success.
        /// </summary>
        [JsonPropertyName("errorMessage")]
        public string? ErrorMessage { get; set; }
    }
}
