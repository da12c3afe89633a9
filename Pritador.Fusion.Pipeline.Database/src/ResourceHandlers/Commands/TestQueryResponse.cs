/*
 * JSON result of testQuery: status, base64 result rows and affected-row count.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

class TestQueryResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("statusMessage")]
    public string StatusMessage { get; set; } = default!;
    
    [JsonPropertyName("response")]
    public string? Response { get; set; }
    
    /// <summary>
    /// The handler sets this to -1 when the query fails.
    /// </summary>
    [JsonPropertyName("rowsAffected")]
    public int RowsAffected { get; set; }
}
