using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Database;

/// <summary>
/// Describes how to configure a query result.
/// </summary>
public class DbQueryOptions
{
    [JsonPropertyName("limit")]
    public int? Limit { get; set; }

    [JsonPropertyName("stream")]
    public bool Stream { get; set; }
    
    /// <summary>
    /// Shared instance; setting properties on it changes the defaults for every caller.
    /// </summary>
    public static readonly DbQueryOptions Default = new()
    {
        // Default behavior is to return the entire result
        Stream = false,
        
        // Default behavior is to calculate all rows
        Limit = null
    };
}
