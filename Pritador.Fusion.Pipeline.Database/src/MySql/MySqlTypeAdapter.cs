/*
 * MySQL-specific type mapping built on SqlTypeAdapter. It maps MySQL type names to Arrow type ids,
 * and Arrow ids both to DDL type names and to MySqlDbType parameter types. It also reads TIME
 * columns as nanosecond Time64, appends TimeSpan values itself, and parses procedure parameter
 * directions and object kinds. Names and columns without a special case fall back to the base
 * adapter. Arrow ids that have no case throw.
 */
using System;
using System.Data.Common;

using Apache.Arrow;
using Apache.Arrow.Types;

using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Models;

using MySqlConnector;

namespace Pritador.Fusion.Pipeline.Database.MySql;

internal class MySqlTypeAdapter : SqlTypeAdapter
{
	/// <summary>
	/// Matching is exact and case-sensitive on lowercase names, and precision and scale reach only
	/// the base mapping; "geometry" maps to String while the other spatial types map to Binary.
	/// </summary>
	public override ArrowTypeId? GetArrowTypeId(string dataTypeName, int? precision = null, int? scale = null)
	{
		return dataTypeName switch {
			"mediumint" => ArrowTypeId.Int32,
			"float" => ArrowTypeId.Float,
			"double" => ArrowTypeId.Double,
			"timestamp" => ArrowTypeId.Timestamp,
			"year" => ArrowTypeId.Timestamp,
			"tinytext" => ArrowTypeId.String,
			"longtext" => ArrowTypeId.String,
			"mediumtext" => ArrowTypeId.String,
			"point" => ArrowTypeId.Binary,
			"linestring" => ArrowTypeId.Binary,
			"multipoint" => ArrowTypeId.Binary,
			"polygon" => ArrowTypeId.Binary,
			"multilinestring" => ArrowTypeId.Binary,
			"multipolygon" => ArrowTypeId.Binary,
			"geomcollection" => ArrowTypeId.Binary,
			"blob" => ArrowTypeId.Binary,
			"tinyblob" => ArrowTypeId.Binary,
			"longblob" => ArrowTypeId.Binary,
			"mediumblob" => ArrowTypeId.Binary,
			"enum" => ArrowTypeId.String,
			"json" => ArrowTypeId.String,
			"geometry" => ArrowTypeId.String,
			"set" => ArrowTypeId.String,
			_ => base.GetArrowTypeId(dataTypeName, precision, scale)
		};
	}


	public override IArrowType GetArrowType(DbColumn column)
	{
		// Only an exact "TIME" name takes this branch; every other column uses the base rules.
		if (column.DataTypeName == "TIME")
		{
			return new Time64Type(TimeUnit.Nanosecond);
		}
		return base.GetArrowType(column);
	}

	/// <summary>
	/// Unsigned and small integers widen to a signed type that holds their range: UInt16 (max
	/// 65535) becomes INT, and UInt64 becomes DECIMAL(20,0), since its maximum 18446744073709551615
	/// has 20 digits. Decimal128 always becomes DECIMAL(38,18), because only the type id is known
	/// here.
	/// </summary>
	public override string GetProviderType(ArrowTypeId arrowType)
	{
		return arrowType switch {
			ArrowTypeId.Boolean => "BIT",
			ArrowTypeId.Int8 => "SMALLINT",
			ArrowTypeId.Int16 => "SMALLINT",
			ArrowTypeId.Int32 => "INT",
			ArrowTypeId.Int64 => "BIGINT",
			ArrowTypeId.UInt8 => "SMALLINT",
			ArrowTypeId.UInt16 => "INT",
			ArrowTypeId.UInt32 => "BIGINT",
			ArrowTypeId.UInt64 => "Decimal(20,0)",
			ArrowTypeId.Float => "FLOAT",
			ArrowTypeId.Double => "DOUBLE",
			ArrowTypeId.String => "TEXT",
			ArrowTypeId.Binary => "LONGBLOB",
			ArrowTypeId.FixedSizedBinary => "BINARY",
			ArrowTypeId.Date32 => "DATE",
			ArrowTypeId.Date64 => "DATETIME",
			ArrowTypeId.Time32 => "TIME",
			ArrowTypeId.Time64 => "TIME",
			ArrowTypeId.Timestamp => "DATETIME",
			ArrowTypeId.Decimal128 => "DECIMAL(38,18)",
			_ => throw new($"Arrow Type ({arrowType}) not yet supported")
		};
	}

	/// <summary>
	/// Appends only TimeSpan values, which is how MySqlConnector returns TIME, and returns true; it
	/// returns false for any other value and leaves it unappended.
	/// </summary>
	public override bool AppendToBuilder(IArrowArrayBuilder builder, Field field, DbColumn column, object value)
	{
		if (value is TimeSpan time)
		{
			AppendObjectAlgorithm.Append(builder, time);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Parameter type for each Arrow type. This mapping differs from GetProviderType, for example
	/// UInt8 maps to UByte here but to SMALLINT in DDL.
	/// </summary>
	public MySqlDbType ToSqlDbType(ArrowTypeId arrowType)
	{
		// Unsigned ids keep unsigned parameter types here, so UInt64 binds as UInt64 even though
		// its DDL column is DECIMAL(20,0).
		return arrowType switch {
			ArrowTypeId.Boolean => MySqlDbType.Bit,
			ArrowTypeId.Int8 => MySqlDbType.Byte,
			ArrowTypeId.Int16 => MySqlDbType.Int16,
			ArrowTypeId.Int32 => MySqlDbType.Int32,
			ArrowTypeId.Int64 => MySqlDbType.Int64,
			ArrowTypeId.UInt8 => MySqlDbType.UByte,
			ArrowTypeId.UInt16 => MySqlDbType.UInt16,
			ArrowTypeId.UInt32 => MySqlDbType.UInt32,
			ArrowTypeId.UInt64 => MySqlDbType.UInt64,
			ArrowTypeId.Float => MySqlDbType.Float,
			ArrowTypeId.Double => MySqlDbType.Double,
			ArrowTypeId.String => MySqlDbType.VarChar,
			ArrowTypeId.Binary => MySqlDbType.Binary,
			ArrowTypeId.FixedSizedBinary => MySqlDbType.Binary,
			ArrowTypeId.Date32 => MySqlDbType.Date,
			ArrowTypeId.Date64 => MySqlDbType.DateTime,
			ArrowTypeId.Time32 => MySqlDbType.Time,
			ArrowTypeId.Time64 => MySqlDbType.Time,
			ArrowTypeId.Timestamp => MySqlDbType.DateTime,
			ArrowTypeId.Decimal128 => MySqlDbType.Decimal,
			_ => throw new($"Arrow Type ({arrowType}) not yet supported")
		};
	}

	public ParameterDirection GetDirection(string value)
	{
		// Null and empty input both throw ArgumentNullException; matching ignores case, so "INOUT"
		// gives InOut while "in out" throws ArgumentException.
		if (string.IsNullOrEmpty(value))
		{
			throw new ArgumentNullException(nameof(value));
		}

		return value.ToLowerInvariant() switch {
			"in" => ParameterDirection.Input,
			"out" => ParameterDirection.Output,
			"inout" => ParameterDirection.InOut,
			_ => throw new ArgumentException("While parsing parameter direction, did not expect value <" + value + ">")
		};
	}

	public string GetObjectTypeName(TableType objectType)
	{
		// Returns the MySQL keyword for each object kind; any other TableType throws.
		return objectType switch {
			TableType.StoredProcedure => "PROCEDURE",
			TableType.Table => "TABLE",
			TableType.View => "VIEW",
			_ => throw new($"MySQL Object Type <{objectType}> not yet supported")
		};
	}
}
