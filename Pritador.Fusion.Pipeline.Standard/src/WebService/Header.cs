using System.Text.Json.Serialization;
using Orleans;

#nullable disable

namespace Pritador.Fusion.Pipeline.Standard.WebService;

/// <summary>
/// Key/Value pairs holding information about an HTTP header.
/// </summary>
[GenerateSerializer]
public class Header
{
    /// <summary>
    /// Orleans field ids must stay stable across deployments; renumbering breaks deserialization of
    /// stored or in-flight messages.
    /// </summary>
    [Id(0)]
    [JsonPropertyName("key")]
    public string Key { get; set; }

    [Id(1)]
    [JsonPropertyName("value")]
    public string Value { get; set; }
}
