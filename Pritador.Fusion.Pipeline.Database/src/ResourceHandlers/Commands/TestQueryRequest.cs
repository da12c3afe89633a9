/*
 * JSON body for testQuery, carrying the raw SQL text to run.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

class TestQueryRequest
{
    [JsonPropertyName("query")]
    public string Query { get; set; } = default!;
}
