/*
 * Extension helpers that connect ADO.NET readers to Apache Arrow and FluentMigrator.
 * ToRecordBatchAsync hands a reader to RecordBatchReader to turn a result into an Arrow
 * RecordBatch. AsArrowType goes the other way, picking a FluentMigrator column type for an Arrow
 * field type. The remaining methods read nullable integers and report affected-row counts.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using FluentMigrator.Builders;
using FluentMigrator.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Database;

public static class DbDataReaderExtensions
{
    public static Task<RecordBatch> ToRecordBatchAsync(this DbDataReader reader, DbQueryOptions options, ILogger logger, 
        ISqlTypeAdapter sqlAdapter, CancellationToken cancellationToken = default)
    {
        var sqlReader = new RecordBatchReader(reader, logger, sqlAdapter, options);
        return sqlReader.ReadRecordBatchAsync(cancellationToken);
    }

    /// <summary>
    /// Unsigned types are widened to the next larger signed column so their full range fits: UInt16
    /// (up to 65535) becomes Int32 and UInt32 becomes Int64. UInt64 has no wider integer, so it
    /// uses numeric(20, 0), since its maximum 18446744073709551615 has 20 digits.
    /// </summary>
    public static T AsArrowType<T>(this IColumnTypeSyntax<T> column, IArrowType dataType) where T : IFluentSyntax
    {
        switch (dataType.TypeId)
        {
            case ArrowTypeId.Binary:
                // Variable-length binary and string columns are sized with Int32.MaxValue rather
                // than a fixed width.
                return column.AsBinary(Int32.MaxValue);
            case ArrowTypeId.FixedSizedBinary:
                var fixedBinaryType = (FixedSizeBinaryType)dataType;
                return column.AsBinary(fixedBinaryType.ByteWidth);
            case ArrowTypeId.String:
                return column.AsString(Int32.MaxValue);
            case ArrowTypeId.Boolean:
                return column.AsBoolean();
            case ArrowTypeId.UInt8:
                return column.AsByte();
            // AsByte is used only for the unsigned 0–255 range, so signed 8-bit values go to a
            // 16-bit column.
            case ArrowTypeId.Int8:
            case ArrowTypeId.Int16:
                return column.AsInt16();
            case ArrowTypeId.UInt16:
            case ArrowTypeId.Int32:
                return column.AsInt32();
            case ArrowTypeId.UInt32:
            case ArrowTypeId.Int64:
                return column.AsInt64();
            case ArrowTypeId.UInt64:
                return column.AsCustom("numeric(20, 0)");
            case ArrowTypeId.Float:
                return column.AsFloat();
            case ArrowTypeId.Double:
                return column.AsDouble();
            case ArrowTypeId.Date32:
                return column.AsDate();
            case ArrowTypeId.Date64:
                return column.AsDateTime2();
            case ArrowTypeId.Time32:
                return column.AsTime();
            case ArrowTypeId.Time64:
                return column.AsTime();
            case ArrowTypeId.Timestamp:
                return column.AsDateTime2();
            // Any type not listed, such as decimals or nested types, is stored as unsized binary.
            default:
                return column.AsBinary();
        }
    }
    
    public static int? GetInt32OrNull(this DbDataReader reader, string columnName)
    {
        // An unknown column name fails in GetOrdinal instead of yielding null.
        var ordinal = reader.GetOrdinal(columnName);
        return GetInt32OrNull(reader, ordinal);
    }

    public static int? GetInt32OrNull(this DbDataReader reader, int ordinal)
    {
        // IsDBNull is checked first because GetInt32 on a database null throws rather than
        // returning a default.
        if (!reader.IsDBNull(ordinal))
        {
            return reader.GetInt32(ordinal);
        }

        return null;
    }
    
    public static long? GetInt64OrNull(this DbDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return GetInt64OrNull(reader, ordinal);
    }

    public static long? GetInt64OrNull(this DbDataReader reader, int ordinal)
    {
        if (!reader.IsDBNull(ordinal))
        {
            return reader.GetInt64(ordinal);
        }

        return null;
    }
    
    /// <summary>
    /// Example: a reader with columns (a SELECT) gives -1, a DELETE that removed 5 rows gives 5,
    /// and a column-less reader reporting -1 gives 0.
    /// </summary>
    public static int NormalizeRecordsAffected(this DbDataReader reader)
    {
        // https://docs.microsoft.com/en-us/dotnet/api/system.data.idatareader.recordsaffected?view=netframework-4.8
        // When the command is first executed, the value of RecordsAffected is -1. If there are records affected, the
        // value is cumulative as each row is read, and the final value is obtained after the data reader is closed.
        // For SELECT statements, the value of RecordsAffected is -1.
        // The RecordsAffected property is closed after the data reader is closed when it is necessary to determine if
        // rows were affected by the statement executed on the command.
        if (reader.FieldCount > 0)
        {
            return -1;
        }

        return Math.Max(0, reader.RecordsAffected);
    }
}
