/*
 * Request naming the table to check for, serialized by Orleans and as JSON property "name".
 */
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Orleans;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers;

[GenerateSerializer]
public class CheckTableExistsRequest
{
    [Id(0)]
    [JsonPropertyName("name")]
    public DbIdentifier Name { get; set; }
}
