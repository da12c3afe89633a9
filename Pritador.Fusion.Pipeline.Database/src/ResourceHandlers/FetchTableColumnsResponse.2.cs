/*
 * Response returning a table's columns, serializable by Orleans and as JSON property "columns".
 */
using Pritador.Fusion.Pipeline.Database.Models;
using Orleans;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers;

[GenerateSerializer]
public class FetchTableColumnsResponse
{
    [Id(0)]
    [JsonPropertyName("columns")]
    public ICollection<TableColumn> Columns { get; set; }
}
