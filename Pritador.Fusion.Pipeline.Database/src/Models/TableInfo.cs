/*
 * Serializable entry for a database object that holds its plain name, its fully qualified
 * DbIdentifier and its TableType kind, such as table, view or stored procedure.
 */
using System.Text.Json.Serialization;

using Pritador.Fusion.Pipeline.Database.Infrastructure;

using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Models;

[GenerateSerializer]
public class TableInfo
{
	[Id(0)]
	[JsonPropertyName("name")]
	public string Name { get; set; } = null!;

	[Id(1)]
	[JsonPropertyName("qualifiedName")]
	public DbIdentifier QualifiedName { get; set; } = null!;

	[Id(2)]
	[JsonPropertyName("tableType")]
	public TableType TableType { get; set; }
}
