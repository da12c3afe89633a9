/*
 * Response carrying a fetched SQL definition as one string, serialized by Orleans and as JSON
 * under "result".
 */
using System.Text.Json.Serialization;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

[GenerateSerializer]
public class FetchSqlDefinitionResponse
{
    /// <summary>
    /// Fetch SQL definition result.
    /// </summary>
    [Id(0)]
    [JsonPropertyName("result")]
    public string Result { get; set; } = default!;
}
