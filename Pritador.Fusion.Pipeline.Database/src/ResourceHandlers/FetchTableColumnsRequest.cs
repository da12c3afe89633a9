/*
 * Request naming the table whose columns to fetch, carried in JSON as "name".
 */
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers;

public class FetchTableColumnsRequest
{
    [JsonPropertyName("name")]
    public DbIdentifier Name { get; set; }
}
