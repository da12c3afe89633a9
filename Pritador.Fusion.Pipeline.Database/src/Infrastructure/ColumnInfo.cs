/*
 * Abstract column description that table columns and stored-procedure parameters both extend,
 * serialized by Orleans through Id slots 0 to 5 and by System.Text.Json under camelCase names. The
 * copy constructor copies all six properties, so a derived column can take on another column's
 * type details.
 */
using System.Text.Json.Serialization;

using Apache.Arrow.Types;

using Pritador.Fusion.Pipeline.Database.Models;

using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

[GenerateSerializer]
public abstract class ColumnInfo
{
	[Id(0)]
	[JsonPropertyName("name")]
	public string Name { get; set; } = null!;

	[Id(1)]
	[JsonPropertyName("providerDataType")]
	public string? ProviderDataType { get; set; }

	[Id(2)]
	[JsonPropertyName("precision")]
	public int? Precision { get; set; }

	[Id(3)]
	[JsonPropertyName("scale")]
	public int? Scale { get; set; }

	[Id(4)]
	[JsonPropertyName("arrowTypeId")]
	public ArrowTypeId? ArrowTypeId { get; set; }

	[Id(5)]
	[JsonPropertyName("maxCharacterLength")]
	public long? MaxCharacterLength { get; set; }

	public ColumnInfo()
	{

	}

	public ColumnInfo(ColumnInfo columnInfo)
	{
		Name = columnInfo.Name;
		ProviderDataType = columnInfo.ProviderDataType;
		Precision = columnInfo.Precision;
		Scale = columnInfo.Scale;
		ArrowTypeId = columnInfo.ArrowTypeId;
		MaxCharacterLength = columnInfo.MaxCharacterLength;
	}
}
