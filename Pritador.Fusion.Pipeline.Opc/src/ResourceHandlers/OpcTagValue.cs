/*
 * Tag definition extended with a value and per-tag outcome; used as write input and as read and
 * write output.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

public class OpcTagValue : OpcResourceOptions.Tag
{
    [JsonPropertyName("value")] public object Value { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; }
    [JsonPropertyName("success")] public bool Success { get; set; }

    public OpcTagValue() {}
    /// <summary>
    /// Copies the base tag's definition through its copy constructor, leaving Value, Message and
    /// Success at defaults.
    /// </summary>
    public OpcTagValue(OpcResourceOptions.Tag tag) : base(tag) {}
}
