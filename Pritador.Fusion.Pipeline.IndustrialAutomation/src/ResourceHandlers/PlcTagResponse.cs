/*
 * Shapes the JSON bodies exchanged for PLC tag operations: a request carries tags, each paired
 * with values, under "tags", and a response lists one message per tag, also under "tags". Response
 * messages are built either from a tag and its result, or from a tag with value, which fills only
 * the tag's identity fields.
 */
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.ResourceHandlers
{
    internal class PlcTagRequest
    {
        [JsonPropertyName("tags")]
        public IEnumerable<PlcTagWithValue> Tags { get; set; }
    }

    internal class PlcTagWithValue: PlcTag
    {
        [JsonPropertyName("value")]
        public object[] Value { get; set; }
    }

    /// <summary>
    /// Format of the PLC tag response messages.
    /// </summary>
    internal class PlcTagResponse
    {
        [JsonPropertyName("tags")]
        public IEnumerable<PlcTagResponseMessage> Tags { get; set; }
    }

    internal class PlcTagResponseMessage
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("value")]
        public object Value { get; set; }

        [JsonPropertyName("tagId")]
        public string TagId { get; set; }

        [JsonPropertyName("dataType")]
        public PlcTagType DataType { get; set; }

        [JsonPropertyName("dataLength")]
        public int DataLength { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates if the operation
        /// was successful.
        /// </summary>
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets a value that describes the operation failure
        /// if Success is false.
        /// </summary>
        [JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Lets System.Text.Json create an instance when deserializing a response.
        /// </summary>
        public PlcTagResponseMessage() { }

        public PlcTagResponseMessage(PlcTag tag, PlcResult result)
        {
            Name = tag.Name;
            Path = tag.Address;
            // The tag's Id is stored in its string form in the JSON.
            TagId = tag.Id.ToString();
            DataType = tag.Type;
            DataLength = tag.Length;
            // A failed result leaves Value null, so only ErrorMessage describes the outcome.
            Value = result.Success ? result.Value : null;
            Success = result.Success;
            ErrorMessage = result.ErrorMessage;
        }

        /// <summary>
        /// Fills identity fields only; Value, Success and ErrorMessage keep their defaults of null,
        /// false and null.
        /// </summary>
        public PlcTagResponseMessage(PlcTagWithValue tag)
        {
            Name = ConfigurationExtensions.GetTagName(tag);
            Path = tag.Address;
            TagId = tag.Id.ToString();
            DataType = tag.Type;
            DataLength = tag.Length;
        }
    }
}
