/*
 * Result of a stored procedure lookup: its name and schema as separate strings plus its parameter
 * list, sent through Orleans and JSON.
 */
using System.Text.Json.Serialization;
using Pritador.Fusion.Pipeline.Database.Models;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

/// <summary>
/// Orleans Id numbers identify members on the wire, so keep existing ones unchanged when adding
/// fields.
/// </summary>
[GenerateSerializer]
public class FetchStoredProcedureResponse
{
    /// <summary>
    /// Stored procedure name.
    /// </summary>
    [Id(0)]
    [JsonPropertyName("storedProcedureName")]
    public string StoredProcedureName { get; set; } = default!;

    /// <summary>
    /// Schema name.
    /// </summary>
    [Id(1)]
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = default!;
    
    /// <summary>
    /// Stored procedure parameters.
    /// </summary>
    [Id(2)]
    [JsonPropertyName("parameters")]
    public ICollection<StoredProcedureParameter> Parameters { get; set; } = default!;
}
