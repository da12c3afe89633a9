/*
 * Turns the reader's current result set into a single Arrow RecordBatch. ReadRecordBatchAsync
 * first derives a schema from the column metadata through the provider adapter and creates one
 * builder per field. It then walks every row, asks the adapter for each cell and appends the
 * value. Values the adapter declines go through a fallback that decodes big-endian byte arrays or
 * appends the object directly. The reader is consumed to its last row.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Microsoft.Data.SqlClient;
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;


namespace Pritador.Fusion.Pipeline.Database.Infrastructure;


using System.Text.Json;


public class RecordBatchReader
{
    public delegate IArrowType GetArrowTypeForProvider(DbColumn column);

    private DbDataReader Reader { get; }
    private DbQueryOptions Options { get; }
    private ILogger Logger { get; }
    private ISqlTypeAdapter SqlAdapter { get; }

    /// <summary>
    /// Null options fall back to DbQueryOptions.Default; the reader, logger and adapter are
    /// required.
    /// </summary>
    public RecordBatchReader(DbDataReader reader, ILogger logger, ISqlTypeAdapter sqlAdapter, DbQueryOptions? options = null)
    {
        Reader = reader ?? throw new ArgumentNullException(nameof(reader));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        SqlAdapter = sqlAdapter ?? throw new ArgumentNullException(nameof(sqlAdapter));
        Options = options ?? DbQueryOptions.Default;
    }

    /// <summary>
    /// Returns null when ReadSchemaAsync yields null. Otherwise it returns a batch whose length is
    /// the number of rows read, which may be zero.
    /// </summary>
    public async Task<RecordBatch?> ReadRecordBatchAsync(CancellationToken cancellationToken = default)
    {
        var schemaResult = await ReadSchemaAsync();
        if (schemaResult == null)
        {
            return null;
        }

        var (schema, columns) = schemaResult.Value;

        var builders = new List<IArrowArrayBuilder>();

        // Builders are added in field order, so builders[i], columns[i] and reader ordinal i refer
        // to the same column in the row loop.
        foreach (var (fieldName, field) in schema.Fields)
        {
            builders.Add(SqlTypeAdapter.GetBuilder(field.DataType));
        }


        // Counts rows; the total becomes the batch length.
        var count = 0;

        while (await Reader.ReadAsync(cancellationToken))
        {
            for (var fieldIndex = 0; fieldIndex < schema.Fields.Count; fieldIndex++)
            {
                var field = schema.GetFieldByIndex(fieldIndex);
                var builder = builders[fieldIndex];
                var column = columns[fieldIndex];

                // The adapter reads first. A null from it means no special handling, and the
                // provider's own GetValue is used, which yields DBNull for a null cell.
                var rawValue = SqlAdapter.GetValue(Reader, field, column, fieldIndex) ?? Reader.GetValue(fieldIndex);

                // Both DBNull and null become an Arrow null, whatever the field's nullable flag
                // says.
                if (rawValue is DBNull || rawValue == null)
                {
                    builder.AppendNull();
                    continue;
                }

                // Fallback in case the SQl Adapter fails

                if (!SqlAdapter.AppendToBuilder(builder, field, column, rawValue))
                {
                    // This fallback runs only when the adapter returns false. Byte arrays for
                    // numeric fields are decoded as big-endian from the leading bytes, so bytes 00
                    // 00 01 2C in an Int32 field append 300. Int8 and UInt8 take the first byte
                    // only.
                    if(rawValue is byte[] valueBytes)
                    {
                        try
                        {
                            switch (field.DataType.TypeId)
                            {
                                case ArrowTypeId.UInt8:
                                    builder.Cast<UInt8Array.Builder>().Append(valueBytes[0]);
                                    break;
                                case ArrowTypeId.UInt16:
                                    builder.Cast<UInt16Array.Builder>().Append(BinaryPrimitives.ReadUInt16BigEndian(valueBytes));
                                    break;
                                case ArrowTypeId.UInt32:
                                    builder.Cast<UInt32Array.Builder>().Append(BinaryPrimitives.ReadUInt32BigEndian(valueBytes));
                                    break;
                                case ArrowTypeId.UInt64:
                                    builder.Cast<UInt64Array.Builder>().Append(BinaryPrimitives.ReadUInt64BigEndian(valueBytes));
                                    break;
                                case ArrowTypeId.Int8:
                                    builder.Cast<Int8Array.Builder>().Append((sbyte)valueBytes[0]);
                                    break;
                                case ArrowTypeId.Int16:
                                    builder.Cast<Int16Array.Builder>().Append(BinaryPrimitives.ReadInt16BigEndian(valueBytes));
                                    break;
                                case ArrowTypeId.Int32:
                                    builder.Cast<Int32Array.Builder>().Append(BinaryPrimitives.ReadInt32BigEndian(valueBytes));
                                    break;
                                case ArrowTypeId.Int64:
                                    builder.Cast<Int64Array.Builder>().Append(BinaryPrimitives.ReadInt64BigEndian(valueBytes));
                                    break;
                                case ArrowTypeId.Float:
                                    builder.Cast<FloatArray.Builder>().Append(BinaryPrimitives.ReadSingleBigEndian(valueBytes));
                                    break;
                                case ArrowTypeId.Double:
                                    builder.Cast<DoubleArray.Builder>().Append(BinaryPrimitives.ReadDoubleBigEndian(valueBytes));
                                    break;
                                default:
                                    // Non-numeric fields receive the whole byte array through the
                                    // generic Append.
                                    builder.Append(valueBytes);
                                    break;
                            }
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            // BinaryPrimitives throws ArgumentOutOfRangeException when the array
                            // is shorter than the type's width, and the cell then becomes null;
                            // for example, two bytes for an Int32 field.
                            builder.AppendNull();
                        }
                        // Skips the generic Append below, so a byte value is never appended twice.
                        continue;
                    }
                    // Non-byte values the adapter declined are passed as-is to the generic Append
                    // extension.
                    builder.Append(rawValue);
                }
            }

            // Runs once per row after every field has appended exactly one entry, so the count
            // matches each builder's length.
            ++count;
        }

        


        // Arrays are built only after the last row, and the row count is passed as the batch
        // length.
        return new RecordBatch(schema, builders.Select(x => x.Build()), count);
    }

    /// <summary>
    /// Builds the Arrow schema from GetColumnSchemaAsync and also returns the columns, so each cell
    /// can be handed its DbColumn. A DbException is logged as a warning and an
    /// InvalidOperationException is swallowed; both yield null, which ReadRecordBatchAsync passes
    /// on as a null batch.
    /// </summary>
    private async Task<(Schema schema, ReadOnlyCollection<DbColumn> columns)?> ReadSchemaAsync()
    {
        var schemaBuilder = new Schema.Builder();

        try
        {
            schemaBuilder.Clear();

            var columns = await Reader.GetColumnSchemaAsync();

            foreach (var column in columns)
            {
                _ = column.DataType;
                // A missing type name appears as binary only in the unsupported-type message.
                var dataTypeName = column.DataTypeName ?? "binary";
                _ = column.NumericPrecision;
                _ = column.NumericScale;
                IArrowType arrowDataType = SqlAdapter.GetArrowType(column);

                // A null Arrow type from the adapter aborts with UnsupportedType, naming the type
                // and the column, for example <geometry> on column <Shape>.
                if (arrowDataType == null)
                {
                    throw new DbContextException(DbContextErrorCode.UnsupportedType,
                        $"<{dataTypeName}> on column <{column.ColumnName}>");
                }

                var columnName = column.ColumnName;
                // Unnamed columns, such as an unaliased computed expression, are named from the
                // raw type name and ordinal, for example int_0.
                if (string.IsNullOrWhiteSpace(columnName))
                {
                    columnName = $"{column.DataTypeName}_{column.ColumnOrdinal}";
                }


                schemaBuilder.Field(f =>
                {
                    f.Name(columnName)
                        .DataType(arrowDataType)
                        .Nullable(column.AllowDBNull ?? true);
                });
            }

            return (schemaBuilder.Build(), columns);
        }
        catch (DbException dbException)
        {
            // Failing to read the metadata is logged rather than thrown.
            Logger.LogWarning(dbException, "Failed to retrieve table schema.");
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
