/*
 * JSON result of testStoredProcedure, echoing the procedure name beside its encoded results.
 */
using System.Text.Json.Serialization;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Pipeline.Database.Infrastructure;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

public class TestStoredProcedureResponse
{
    [JsonPropertyName("name")]
    public DbIdentifier Name { get; set; } = default!;

    /// <summary>
    /// Base64 text of the returned dataset.
    /// </summary>
    [JsonPropertyName("datasetResult")]
    public string? DatasetResult { get; set; }
    
    /// <summary>
    /// Base64 text of the output parameters; null when the procedure returned none.
    /// </summary>
    [JsonPropertyName("parameterResult")]
    public string? ParameterResult { get; set; }
}
