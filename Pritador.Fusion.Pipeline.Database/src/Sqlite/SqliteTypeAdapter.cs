/*
 * Maps between SQLite declared column types and Apache Arrow type ids in both directions.
 * GetArrowTypeId lower-cases a declared type, cuts off any "(size)" suffix and matches the
 * remainder against a fixed list of names; unrecognised names become Binary. GetProviderType maps
 * each supported Arrow type to one of INT, REAL, TEXT or BLOB and throws for any other. A round
 * trip can change the type: Int32 becomes "INT", which reads back as Int64.
 */
using System.Data.Common;
using Apache.Arrow;
using Apache.Arrow.Types;
using FluentMigrator.Expressions;
using Microsoft.Data.Sqlite;

namespace Pritador.Fusion.Pipeline.Database.Sqlite;

internal class SqliteTypeAdapter : SqlTypeAdapter
{
    /// <summary>
    /// Appends nothing for any builder, field, column or value and reports false each time.
    /// </summary>
    public override bool AppendToBuilder(IArrowArrayBuilder builder, Field field, DbColumn column, object value)
    {
        return false;
    }

    public override ArrowTypeId? GetArrowTypeId(string dataTypeName, int? precision = null, int? scale = null)
    {
        // Lower-cases the type and drops everything from the first "(" onward, so "VARCHAR(255)"
        // becomes "varchar".
        string Normalize(string dataType)
        {
            dataType = dataType.ToLowerInvariant();

            // The index is taken from dataTypeName, but Normalize is only called with that same
            // string, so the position matches the lower-cased copy.
            var index = dataTypeName.IndexOf("(", StringComparison.InvariantCulture);

            if (index < 0)
            {
                return dataType;
            }

            return dataType.Substring(0, index);
        }

        dataTypeName = Normalize(dataTypeName);

        // Matching is exact after normalization, so a name must equal a case label character for
        // character; any other name falls through to the Binary default.
        switch (dataTypeName)
        {
            // A declared type of "null" yields no Arrow type at all rather than Binary.
            case "null":
                return null;
            // Every integer spelling, including "unsigned big int", maps to Int64.
            case "int":
                return ArrowTypeId.Int64;
            case "integer":
                return ArrowTypeId.Int64;
            case "tinyint":
                return ArrowTypeId.Int64;
            case "smallint":
                return ArrowTypeId.Int64;
            case "mediumint":
                return ArrowTypeId.Int64;
            case "bigint":
                return ArrowTypeId.Int64;
            case "unsigned big int":
                return ArrowTypeId.Int64;
            case "int2":
                return ArrowTypeId.Int64;
            case "int8":
                return ArrowTypeId.Int64;
            case "character":
                return ArrowTypeId.String;
            case "varchar":
                return ArrowTypeId.String;
            case "varying character":
                return ArrowTypeId.String;
            case "nchar":
                return ArrowTypeId.String;
            case "native character":
                return ArrowTypeId.String;
            case "nvarchar":
                return ArrowTypeId.String;
            case "text":
                return ArrowTypeId.String;
            case "clob":
                return ArrowTypeId.String;
            case "blob":
                return ArrowTypeId.Binary;
            case "real":
                return ArrowTypeId.Double;
            case "double":
                return ArrowTypeId.Double;
            case "double precision":
                return ArrowTypeId.Double;
            case "float":
                return ArrowTypeId.Double;
            // "numeric" maps to Double, while "decimal" maps to Decimal128.
            case "numeric":
                return ArrowTypeId.Double;
            case "decimal":
                return ArrowTypeId.Decimal128;
            case "boolean":
                return ArrowTypeId.Boolean;
            case "date":
                // Dates become Date64 and "datetime" becomes Timestamp; "time" is not listed and
                // so becomes Binary.
                return ArrowTypeId.Date64;
            case "datetime":
                return ArrowTypeId.Timestamp;
        }

        return ArrowTypeId.Binary;
    }

    /// <summary>
    /// Produces the SQLite type used for an Arrow column.
    /// </summary>
    public override string GetProviderType(ArrowTypeId arrowType)
    {
        switch (arrowType)
        {
            // Booleans, every integer width, dates and times are all stored as INT.
            case ArrowTypeId.Boolean:
            case ArrowTypeId.Int8:
            case ArrowTypeId.Int16:
            case ArrowTypeId.Int32:
            case ArrowTypeId.Int64:
            case ArrowTypeId.UInt8:
            case ArrowTypeId.UInt16:
            case ArrowTypeId.UInt32:
            case ArrowTypeId.UInt64:
            case ArrowTypeId.Date32:
            case ArrowTypeId.Date64:
            case ArrowTypeId.Time32:
            case ArrowTypeId.Time64:
                return "INT";
            // Floating and decimal types are all stored as REAL, so Decimal128 becomes "REAL" and
            // reads back as Double.
            case ArrowTypeId.HalfFloat:
            case ArrowTypeId.Float:
            case ArrowTypeId.Double:
            case ArrowTypeId.Decimal128:
            case ArrowTypeId.Decimal256:
                return "REAL";
            // Timestamps are stored as TEXT, so a Timestamp column becomes "TEXT" and reads back
            // as String.
            case ArrowTypeId.String:
            case ArrowTypeId.Timestamp:
                return "TEXT";
            case ArrowTypeId.Binary:
            case ArrowTypeId.FixedSizedBinary:
                return "BLOB";
            // Null and Map break out of the switch, like any unlisted type, and reach the
            // exception below.
            case ArrowTypeId.Null:
            case ArrowTypeId.Map:
                break;
        }

        throw new NotImplementedException($"Did not expect arrow type '{arrowType}'");
    }
}
