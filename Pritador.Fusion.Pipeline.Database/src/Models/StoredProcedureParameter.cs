/*
 * Column metadata for a stored-procedure parameter, adding its direction (parsed by
 * MySqlTypeAdapter.GetDirection) to the inherited ColumnInfo fields.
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
public class StoredProcedureParameter : ColumnInfo
{
	[Id(0)]
	[JsonPropertyName("direction")]
	public ParameterDirection Direction { get; set; }
}
