/*
 * Maps between SQL Server column types and Apache Arrow types and converts the few SQL Server
 * values that need special handling. When reading, GetArrowType and GetArrowTypeId choose the
 * Arrow type for a column, and GetValue and AppendToBuilder take over specific values, returning
 * null or false for everything else. When writing, ToSqlDbType gives the parameter type for an
 * Arrow type and GetProviderType gives the column type name used in SQL text. The type choices and
 * the value conversions must stay paired: uniqueidentifier with string, geography and geometry
 * with binary.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow.Algorithms;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;

namespace Pritador.Fusion.Pipeline.Database.SqlServer;

internal class SqlServerTypeAdapter : SqlTypeAdapter
{
    public override bool AppendToBuilder(IArrowArrayBuilder builder, Field field, DbColumn column,
        object? value)
    {
        // The GUID is appended in its text form because GetArrowType maps uniqueidentifier to
        // StringType.
        if (column.DataTypeName == "uniqueidentifier")
        {
            AppendObjectAlgorithm.Append(builder, value.ToString());
            return true;
        }
        
        // A TimeSpan is appended as is; GetArrowType maps time columns to Time64 in nanoseconds.
        if (value is TimeSpan timeSpan)
        {
            AppendObjectAlgorithm.Append(builder, timeSpan);
            return true;
        } 
        else if (builder is BinaryArray.Builder binaryBuilder && value is decimal dec)
        {
            // decimal.GetBits returns four ints (low, mid and high words, then sign and scale),
            // each turned into 4 bytes, so every value takes 16 bytes. For example, 1m gives bits
            // [1, 0, 0, 0]. Byte order follows the machine's endianness.
            var bytes = decimal.GetBits(dec).SelectMany(x => BitConverter.GetBytes(x));

            binaryBuilder.Append(bytes);
            return true;
        }

        // Returning false means the value was not appended here.
        return false;
    }

    public override object? GetValue(DbDataReader reader, Field field, DbColumn column, int ordinalIndex)
    {
        if (reader is SqlDataReader sqlReader)
        {
            // Spatial values are read as raw bytes through SqlBytes, matching the BinaryType from
            // GetArrowType. EndsWith also matches type names that have text before the type name.
            if (column.DataTypeName.EndsWith("geography") || column.DataTypeName.EndsWith("geometry"))
            {
                return sqlReader.GetSqlBytes(ordinalIndex).Value;
            }
        }

        // Null is returned for all other columns and for any reader that is not a SqlDataReader.
        return null;
    }

    public override IArrowType GetArrowType(DbColumn column)
    {
        // A rowversion is 8 bytes, so it is carried as an unsigned 64-bit integer.
        if (column.DataTypeName == "rowversion")
        {
            return UInt64Type.Default;
        } 
        if (column.DataTypeName.EndsWith("hierarchyid"))
        {
            return StringType.Default;
        }
        if (column.DataTypeName == "uniqueidentifier")
        {
            return StringType.Default;
        }

        if (column.DataTypeName == "time")
        {
            return new Time64Type(TimeUnit.Nanosecond);
        }
        
        if (column.DataTypeName.EndsWith("geometry"))
        {
            return BinaryType.Default;
        }
        if (column.DataTypeName.EndsWith("geography"))
        {
            return BinaryType.Default;
        }

        return base.GetArrowType(column);
    }

    /// <summary>
    /// UInt32 is widened to BigInt because SQL Server Int is signed 32-bit. Any type not listed,
    /// UInt64 included, throws.
    /// </summary>
    public SqlDbType ToSqlDbType(ArrowTypeId arrowType)
    {
        return arrowType switch
        {
            ArrowTypeId.Boolean => SqlDbType.Bit,
            ArrowTypeId.UInt8 => SqlDbType.TinyInt,
            ArrowTypeId.Int16 => SqlDbType.SmallInt,
            ArrowTypeId.Int32 => SqlDbType.Int,
            ArrowTypeId.UInt32 or ArrowTypeId.Int64 => SqlDbType.BigInt,
            ArrowTypeId.Double or ArrowTypeId.Float => SqlDbType.Float,
            ArrowTypeId.String => SqlDbType.NVarChar,
            ArrowTypeId.Binary or ArrowTypeId.FixedSizedBinary => SqlDbType.Binary,
            ArrowTypeId.Date32 => SqlDbType.Date,
            ArrowTypeId.Timestamp or ArrowTypeId.Date64 => SqlDbType.DateTime2,
            ArrowTypeId.Time32 => SqlDbType.Time,
            ArrowTypeId.Time64 => SqlDbType.Time,
            ArrowTypeId.Decimal128 => SqlDbType.Decimal,
            _ => throw new Exception($"Arrow Type ({arrowType}) not yet supported")
        };
    }

    /// <summary>
    /// The geography and geometry check runs before the switch so that names which only end with
    /// those words still match.
    /// </summary>
    public override ArrowTypeId? GetArrowTypeId(string dataTypeName, int? precision = null, int? scale = null)
    {
        // "TABLE" type is a system type with no arrow type.
        // sys.types doesn't return geography or geometry types
        if (dataTypeName.EndsWith("geography") || dataTypeName.EndsWith("geometry"))
        {
            return ArrowTypeId.Binary;
        }

        switch (dataTypeName)
        {
            case "money":
            case "smallmoney":
                // When no precision or scale is given, 18 and 0 are used.
                return ArrowTypeFromNumeric(precision ?? 18, scale ?? 0);
            case "float":
                return ArrowTypeId.Double;
            case "real":
                return ArrowTypeId.Float;
            case "bit":
                return ArrowTypeId.Boolean;
            case "datetime2":
            case "datetimeoffset":
            case "smalldatetime":
                return ArrowTypeId.Timestamp;
            case "rowversion":
            case "timestamp":
                return ArrowTypeId.UInt64;
            case "nchar":
            case "ntext":
            case "xml":
            case "nvarchar":
            case "uniqueidentifier":       
            case "hierarchyid":
                return ArrowTypeId.String;
            case "image":
                return ArrowTypeId.Binary;            
            case "table":
            case "sql_variant":
            case "cursor":
                // Null means there is no Arrow type for that SQL type.
                return null;
            default:
                return base.GetArrowTypeId(dataTypeName, precision, scale);
        }
    }

    /// <summary>
    /// UInt64 uses numeric(20, 0) because its largest value, 18446744073709551615, has 20 digits
    /// and bigint is signed. Decimal128 is always written as decimal(38, 18), whatever precision
    /// the source has.
    /// </summary>
    public override string GetProviderType(ArrowTypeId arrowType)
    {
        return arrowType switch
        {
            ArrowTypeId.Boolean => "bit",
            ArrowTypeId.UInt8 => "tinyint",
            ArrowTypeId.Int16 => "smallint",
            ArrowTypeId.Int32 => "int",
            ArrowTypeId.UInt64 => $"numeric(20, 0)",
            ArrowTypeId.UInt32 or ArrowTypeId.Int64 => "bigint",
            ArrowTypeId.Double or ArrowTypeId.Float => "float",
            ArrowTypeId.String => "NVARCHAR(MAX)",
            ArrowTypeId.Binary or ArrowTypeId.FixedSizedBinary => "varbinary(max)",
            ArrowTypeId.Date32 => "date",
            ArrowTypeId.Timestamp or ArrowTypeId.Date64 => "datetime2",
            ArrowTypeId.Time32 => "time",
            ArrowTypeId.Time64 => "time",
            ArrowTypeId.Decimal128 => "decimal(38, 18)",
            _ => throw new Exception($"Arrow Type ({arrowType}) not yet supported")
        };
    }

}
