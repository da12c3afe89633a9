/*
 * Read command input: the tag definitions whose current values are requested.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

public class OpcReadRequest
{
    [JsonPropertyName("tags")] public IEnumerable<OpcResourceOptions.Tag> Tags { get; set; }
}
