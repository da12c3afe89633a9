using System;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// Response model for modbus function test results.
    /// </summary>
    public class ModbusFunctionTestResponse
    {
        /// <summary>
        /// Indicates whether the operation completed successfully.
        /// </summary>
        [JsonPropertyName("isOk")]
        public bool IsOk { get; set; }

        /// <summary>
        /// Results of the function test, keyed by tag name.
        /// </summary>
        [JsonPropertyName("results")]
        public ResultItem[] Results { get; set; } = Array.Empty<ResultItem>();

        /// <summary>
        /// Results of the individual tags.
        /// </summary>
        [JsonPropertyName("tagResults")]
        public ModbusItemResult[] TagResults { get; set; } = Array.Empty<ModbusItemResult>();

        /// <summary>
        /// Represents a key-value result item from the function test.
        /// </summary>
        public class ResultItem
        {
            /// <summary>
            /// The tag name.
            /// </summary>
            [JsonPropertyName("key")]
            public string Key { get; set; }

            /// <summary>
            /// The tag value.
            /// </summary>
            [JsonPropertyName("value")]
            public string Value { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="ResultItem"/> class.
            /// </summary>
            public ResultItem()
            {
                // Defaults to empty strings so a result item never holds null, even when the JSON
                // omits a key or value.
                Key = string.Empty;
                Value = string.Empty;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="ResultItem"/> class.
            /// </summary>
            public ResultItem(string key, string value)
            {
                // Null arguments are stored as empty strings, so readers can use Key and Value
                // without null checks.
                Key = key ?? string.Empty;
                Value = value ?? string.Empty;
            }
        }
    }
}
