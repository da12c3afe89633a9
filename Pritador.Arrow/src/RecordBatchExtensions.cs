/*
 * Extends Arrow record batches with emptiness and size checks, row subsetting and conversion to an
 * ADO.NET DataTable. Subsetting runs the per-array algorithm on every column and rebuilds a batch
 * with the original fields and metadata. Conversion runs in a fixed order: one visitor picks a CLR
 * type per field, blank rows are added for every record, a second visitor writes each column's
 * values, and a last pass puts DBNull in null slots.
 */
using Pritador.Arrow.Algorithms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;

namespace Pritador.Arrow;

public static class RecordBatchExtensions
{
    /// <summary>
    /// A batch with rows but zero columns also counts as empty, so Subset hands it back unchanged.
    /// </summary>
    public static bool IsEmpty(this RecordBatch recordBatch)
    {
        return recordBatch.Length <= 0 || !(recordBatch.ColumnCount > 0);
    }
    
    /// <summary>
    /// Sums byte lengths of each column's top-level buffers, such as validity and value buffers;
    /// child arrays are not visited, and a sliced column reports its whole shared buffers.
    /// </summary>
    public static long EstimateStorageCost(this RecordBatch recordBatch)
    {
        return Enumerable.Range(0, recordBatch.ColumnCount)
            .Select(idx => recordBatch.Column(idx))
            .SelectMany(column => column.Data.Buffers)
            .Select(buffer => buffer.Length)
            .Sum();
    }
    
    /// <summary>
    /// Only the field's name and nullability reach the builder; its metadata does not.
    /// </summary>
    public static RecordBatch.Builder Append(this RecordBatch.Builder rb, Field field, IArrowArray array)
    {
        return rb.Append(field.Name, field.IsNullable, array);
    }

    public static RecordBatch Subset(this RecordBatch data, Subset skip, Subset take, SubsetDirection direction = SubsetDirection.Top)
    {
        if (data == null) return null!;
        // Empty batches come back as the same instance, not a copy.
        if (data.IsEmpty()) return data;

        var metaData = data.Schema.Metadata;
        var fields = data.Schema.Fields.Values.ToArray();
        var arrays = new IArrowArray[fields.Length];

        for (var colIdx = 0; colIdx < fields.Length; colIdx++)
        {
            // Every column gets the same skip, take and direction, which keeps rows aligned across
            // columns.
            arrays[colIdx] = data.Column(colIdx).Subset(skip, take, direction);
        }
        
        // The row count is read from the first subset column rather than computed from skip and
        // take, so it matches whatever length the per-array algorithm produced.
        return new RecordBatch(new Schema(fields, metaData), arrays, arrays.Length > 0 ? arrays[0].Length : 0);
    }

    /// <summary>
    /// A record batch is an IArrowArray too: without this exact form, <c>batch.Subset(index, length)</c>
    /// would bind to the per-array algorithm, which cannot read a batch. The whole batch comes back as
    /// the same instance, as it does for an array.
    /// </summary>
    public static RecordBatch Subset(this RecordBatch data, int index, int length)
        => index == 0 && length == data.Length ? data : data.Subset(index, length, SubsetDirection.Top);

    /// <summary>
    /// Both integers become Count subsets: index is the number of rows to skip and length the
    /// number to take.
    /// </summary>
    public static RecordBatch Subset(this RecordBatch data, int index, int length, SubsetDirection direction = SubsetDirection.Top)
    {
        return data.Subset(
            new Subset(SubsetKind.Count, index),
            new Subset(SubsetKind.Count, length),
            direction
        );
    }
    
    public static DataTable ToDataTable(this RecordBatch recordBatch, string tableName)
    {
        DataTable table = new DataTable(tableName);

        // One visitor serves all fields; each Accept overwrites Result before it is read, and an
        // unsupported type throws NotImplementedException here, before any rows exist.
        var typeVisitor = new FieldTypeVisitor();
        var columns = recordBatch.Schema.Fields.Select(field =>
        {
            field.Value.DataType.Accept(typeVisitor);
            return new DataColumn(field.Value.Name, typeVisitor.Result);
        }).ToArray();

        table.Columns.AddRange(columns);

        // Rows are added first so the value visitors can write by row index into rows that already
        // exist.
        for (var rowIdx = 0; rowIdx < recordBatch.Length; rowIdx++)
        {
            var row = table.NewRow();
            table.Rows.Add(row);
        }

        for (var colIdx = 0; colIdx < columns.Length; colIdx++)
        {
            var valueVisitor = new FieldValueVisitor(table, colIdx);
            var column = recordBatch.Column(colIdx);
            column.Accept(valueVisitor);
            for (var rowIdx = 0; rowIdx < column.Length; rowIdx++)
            {
                // This must follow the visitor, because primitive visitors copy raw value slots,
                // including those under null entries; here they are overwritten with DBNull.
                if (column.IsNull(rowIdx)) table.Rows[rowIdx][colIdx] = DBNull.Value;
            }
        }
        
        return table;
    }
    
    /// <summary>
    /// Maps each supported Arrow type to a DataColumn's CLR type; timestamps become DateTime
    /// whatever their unit or time zone.
    /// </summary>
    class FieldTypeVisitor :
        IArrowTypeVisitor<Int8Type>,
        IArrowTypeVisitor<Int16Type>,
        IArrowTypeVisitor<Int32Type>,
        IArrowTypeVisitor<Int64Type>,
        IArrowTypeVisitor<UInt8Type>,
        IArrowTypeVisitor<UInt16Type>,
        IArrowTypeVisitor<UInt32Type>,
        IArrowTypeVisitor<UInt64Type>,
        IArrowTypeVisitor<FloatType>,
        IArrowTypeVisitor<DoubleType>,
        IArrowTypeVisitor<StringType>,
        IArrowTypeVisitor<BinaryType>,
        IArrowTypeVisitor<BooleanType>,
        IArrowTypeVisitor<TimestampType>
    {
        public Type Result { get; private set; }
        
        public void Visit(Int8Type type) => Result = typeof(SByte);
        public void Visit(Int16Type type) => Result = typeof(Int16);
        public void Visit(Int32Type type) => Result = typeof(Int32);
        public void Visit(Int64Type type) => Result = typeof(Int64);
        
        public void Visit(UInt8Type type) => Result = typeof(Byte);
        public void Visit(UInt16Type type) => Result = typeof(UInt16);
        public void Visit(UInt32Type type) => Result = typeof(UInt32);
        public void Visit(UInt64Type type) => Result = typeof(UInt64);
        
        public void Visit(StringType type) => Result = typeof(string);
        public void Visit(BinaryType type) => Result = typeof(byte[]);
        
        public void Visit(FloatType type) => Result = typeof(float);
        public void Visit(DoubleType type) => Result = typeof(double);
        public void Visit(BooleanType type) => Result = typeof(bool);
        
        public void Visit(TimestampType type) => Result = typeof(DateTime);

        public void Visit(IArrowType type) => throw new NotImplementedException($"Unsupported type <{type.TypeId}>");
    }
    
    /// <summary>
    /// Writes one Arrow array into one column of a prepared DataTable by position: element i goes
    /// to row i.
    /// </summary>
    class FieldValueVisitor :
        IArrowArrayVisitor<Int8Array>,
        IArrowArrayVisitor<Int16Array>,
        IArrowArrayVisitor<Int32Array>,
        IArrowArrayVisitor<Int64Array>,
        IArrowArrayVisitor<UInt8Array>,
        IArrowArrayVisitor<UInt16Array>,
        IArrowArrayVisitor<UInt32Array>,
        IArrowArrayVisitor<UInt64Array>,
        IArrowArrayVisitor<BinaryArray>,
        IArrowArrayVisitor<StringArray>,
        IArrowArrayVisitor<FloatArray>,
        IArrowArrayVisitor<DoubleArray>,
        IArrowArrayVisitor<BooleanArray>,
        IArrowArrayVisitor<TimestampArray>
    {
        DataTable Table { get; }
        int ColumnIndex { get; }
        
        public FieldValueVisitor(DataTable table, int columnIndex)
        {
            Table = table;
            ColumnIndex = columnIndex;
        }
        
        public void Visit(Int8Array array) => Populate(array.Values);
        public void Visit(Int16Array array) => Populate(array.Values);
        public void Visit(Int32Array array) => Populate(array.Values);
        public void Visit(Int64Array array) => Populate(array.Values);

        public void Visit(UInt8Array array) => Populate(array.Values);
        public void Visit(UInt16Array array) => Populate(array.Values);
        public void Visit(UInt32Array array) => Populate(array.Values);
        public void Visit(UInt64Array array) => Populate(array.Values);
        
        public void Visit(FloatArray array) => Populate(array.Values);
        public void Visit(DoubleArray array) => Populate(array.Values);
        
        public void Visit(StringArray array)
        {
            for (var i = 0; i < array.Length; i++)
            {
                Set(i, array.GetStringSafe(i));
            }
        }

        public void Visit(BinaryArray array)
        {
            for (var i = 0; i < array.Length; i++)
            {
                // GetBytes gives a span over the Arrow buffer; ToArray copies it into a managed
                // array the DataTable can keep.
                Set(i, array.GetBytes(i).ToArray());
            }
        }

        public void Visit(TimestampArray array)
        {
            for (var i = 0; i < array.Length; i++)
            {
                var value = array.GetTimestamp(i);
                // DateTimeOffset.DateTime keeps the clock time and drops the offset, with Kind
                // Unspecified; a null timestamp reaches Set as null and becomes DBNull.
                Set(i, value?.DateTime);
            }
        }

        /// <summary>
        /// Both visitors cover the same fourteen types, and ToDataTable visits every field type
        /// before any values, so an unsupported schema type throws earlier.
        /// </summary>
        public void Visit(IArrowArray array) => throw new NotImplementedException();
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Set(int index, object? value) => Table.Rows[index][ColumnIndex] = value ?? DBNull.Value;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Populate<T>(ReadOnlySpan<T> span)
        {
            for (var i = 0; i < span.Length; i++)       
            {
                Set(i, span[i]);
            }
        }
        
        public void Visit(BooleanArray array)
        {
            for (var i = 0; i < array.Length; i++)       
            {
                // GetValue yields bool?, so null entries reach Set as null and become DBNull.
                Set(i, array.GetValue(i));
            }
        }
    }

    /// <summary>
    /// A plain cast: a column of another array type throws InvalidCastException.
    /// </summary>
    public static T Column<T>(this RecordBatch recordBatch, string columnName) where T : IArrowArray
    {
        return (T)recordBatch.Column(columnName);
    }
    
    public static T Column<T>(this RecordBatch recordBatch, int index) where T : IArrowArray
    {
        return (T)recordBatch.Column(index);
    }
}
