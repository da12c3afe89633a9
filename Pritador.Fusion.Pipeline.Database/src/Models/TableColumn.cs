/*
 * Table column metadata, which adds only nullability to the inherited ColumnInfo type details.
 */
using System.Text.Json.Serialization;

using Apache.Arrow;
using Apache.Arrow.Types;

using Pritador.Fusion.Pipeline.Database.Infrastructure;

using Microsoft.Extensions.Logging;

using MySqlConnector;

using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Models;

[GenerateSerializer]
public class TableColumn : ColumnInfo
{
	[Id(0)]
	[JsonPropertyName("nullable")]
	public bool Nullable { get; set; }
	

	public TableColumn()
	{
		
	}

	/// <summary>
	/// Copies type details from an existing column, then replaces its Name, so one column's type
	/// can be reused under another name.
	/// </summary>
	public TableColumn(string name, bool nullable, ColumnInfo columnInfo)
		: base(columnInfo)
	{
		this.Name = name;
		this.Nullable = nullable;
	}
}
