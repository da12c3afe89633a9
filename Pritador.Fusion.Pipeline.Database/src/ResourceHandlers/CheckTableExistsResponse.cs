using System.Text.Json.Serialization;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers;

/// <summary>
/// Answer of the checkTableExists command. Exists is null when the check failed; Errors then says why.
/// </summary>
[GenerateSerializer]
public class CheckTableExistsResponse
{
    [Id(0)]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [Id(1)]
    [JsonPropertyName("exists")]
    public bool? Exists { get; set; }

    [Id(2)]
    [JsonPropertyName("errors")]
    public string[] Errors { get; set; } = [];
}
