/*
 * Shared read and write command response: per-tag results plus an overall flag and message.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

public class OpcTagResponse
{
    [JsonPropertyName("tags")] public IEnumerable<OpcTagValue> Tags { get; set; }
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; }

    public OpcTagResponse()
    {
        // Tags defaults to empty, so failure responses that set only Success and Message still
        // serialize a list.
        Tags = Array.Empty<OpcTagValue>();
    }
}
