using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.ResourceHandlers
{
    /// <summary>
    /// Represents a response containing info from a tag database read operation.
    /// </summary>
    public class ReadTagDatabaseResponse
    {
        /// <summary>
        /// The tag database serialized by the PLC protocol handler.
        /// </summary>
        [JsonPropertyName("tagDatabase")]
        public TagDatabase TagDatabase { get; set; }
    }
}
