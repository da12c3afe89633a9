/*
 * Response to a schema fetch, holding the table list, serializable by Orleans and as JSON.
 */
namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

using System.Text.Json.Serialization;
using Pipeline.Database;
using Pipeline.Database.Models;
using Orleans;

[GenerateSerializer]
public class FetchSchemaResponse
{
    [Id(0)]
    [JsonPropertyName("tables")]
    public ICollection<TableInfo> Tables { get; set; } = default!;
}
