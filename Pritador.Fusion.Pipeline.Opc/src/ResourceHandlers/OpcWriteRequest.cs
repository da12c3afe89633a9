/*
 * Write command input: tags paired with the value to write to each.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

public class OpcWriteRequest
{
    [JsonPropertyName("tags")] public OpcTagValue[] Tags { get; set; }
}
