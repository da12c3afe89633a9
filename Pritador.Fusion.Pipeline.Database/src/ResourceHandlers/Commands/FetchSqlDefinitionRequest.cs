/*
 * Request naming one database object by qualified identifier whose SQL definition should be
 * fetched, serializable by Orleans and as JSON under "name".
 */
using System.Text.Json.Serialization;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

[GenerateSerializer]
public class FetchSqlDefinitionRequest
{
    /// <summary>
    /// Qualified name for the object.
    /// </summary>
    [Id(0)]
    [JsonPropertyName("name")]
    public DbIdentifier Name { get; set; } = default!;
}
