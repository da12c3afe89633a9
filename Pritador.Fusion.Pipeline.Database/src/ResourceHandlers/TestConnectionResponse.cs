using System.Text.Json.Serialization;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers;

/// <summary>
/// Answer of the testConnection command: whether the connection opened, and the error messages if not.
/// </summary>
[GenerateSerializer]
public class TestConnectionResponse
{
    [Id(0)]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [Id(1)]
    [JsonPropertyName("errors")]
    public string[] Errors { get; set; } = [];
}
