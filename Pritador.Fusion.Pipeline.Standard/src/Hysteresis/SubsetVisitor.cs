/*
 * Copies chosen rows of Arrow arrays into new arrays of the same type, in the order given by a
 * row-index list. GetSubsetArray stores the source array and the row list in fields, then lets the
 * array dispatch to the matching Visit overload. That overload builds a fresh array through
 * AppendData and leaves it in a field for GetSubsetArray to return. GetSubsetRecordBatch repeats
 * this for each column and keeps each field's name and nullability. Results pass through instance
 * fields, so one instance must not serve overlapping calls.
 */
using System;
using System.Linq;
using Apache.Arrow;
using Pritador.Arrow;

namespace Pritador.Fusion.Pipeline.Standard.Hysteresis
{
    /// <summary>
    /// Handles the signed and unsigned integer, float, double, date, timestamp and string arrays
    /// listed here, with one Visit overload for each type.
    /// </summary>
    public class SubsetVisitor :
        IArrowArrayVisitor<Int8Array>,
        IArrowArrayVisitor<Int16Array>,
        IArrowArrayVisitor<Int32Array>,
        IArrowArrayVisitor<Int64Array>,
        IArrowArrayVisitor<UInt8Array>,
        IArrowArrayVisitor<UInt16Array>,
        IArrowArrayVisitor<UInt32Array>,
        IArrowArrayVisitor<UInt64Array>,
        IArrowArrayVisitor<FloatArray>,
        IArrowArrayVisitor<DoubleArray>,
        IArrowArrayVisitor<Date32Array>,
        IArrowArrayVisitor<Date64Array>,
        IArrowArrayVisitor<TimestampArray>,
        IArrowArrayVisitor<StringArray>
    {
        /// <summary>
        /// Per-call state: GetSubsetArray sets these fields, the Visit overloads and AppendData
        /// read them, and the next call overwrites them.
        /// </summary>
        private IArrowArray _array;
        private IArrowArray _outArray;
        private int[] _rows;

        public IArrowArray GetSubsetArray(IArrowArray array, int[] rows)
        {
            // A null array or a null row list throws ArgumentNullException before any visiting
            // starts.
            _array = array ?? throw new ArgumentNullException(nameof(array));
            _rows = rows ?? throw new ArgumentNullException(nameof(rows));

            // Accept dispatches to the Visit overload for the array's concrete type, and that
            // overload sets _outArray.
            _array.Accept(this);

            // The result holds one cell for each entry of rows, whatever the source length.
            return _outArray;
        }

        public RecordBatch GetSubsetRecordBatch(RecordBatch data, int[] rows)
        {
            var outRecordBatches = new RecordBatch.Builder();

            // Columns are copied in schema order, so the output batch keeps the source's column
            // order.
            for (int i = 0; i < data.ColumnCount; i++)
            {
                var column = data.Column(i);
                var field = data.Schema.GetFieldByIndex(i);

                // Each column gets its own copy of the row list from ToArray, and keeps its field
                // name and nullability from the source schema.
                outRecordBatches.Append(field.Name, field.IsNullable, GetSubsetArray(column, rows.ToArray()));
            }

            return outRecordBatches.Build();
        }

        /// <summary>
        /// The shared copy loop reads each listed row with getValueFunc, appends the value with
        /// appendAction, and stores the built array in _outArray. Rows may repeat or come in any
        /// order. Indexes are not range-checked here.
        /// </summary>
        private void AppendData<TVal>(
            Func<int, TVal> getValueFunc,
            Action<TVal> appendAction,
            Func<IArrowArray> buildFunc)
        {
            // For example, rows {2, 0, 2} give a three-cell result holding source rows 2, 0 and 2
            // in that order, and an empty row list gives an empty array.
            foreach (var i in _rows)
            {
                appendAction(getValueFunc(i));
            }

            _outArray = buildFunc();
        }

        public void Visit(Int8Array array)
        {
            var builder = new Int8Array.Builder();
            // Null cells are copied as null cells, so the copy keeps its null markers.
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(Int16Array array)
        {
            var builder = new Int16Array.Builder();
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(Int32Array array)
        {
            var builder = new Int32Array.Builder();
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(Int64Array array)
        {
            var builder = new Int64Array.Builder();
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(UInt8Array array)
        {
            var builder = new UInt8Array.Builder();
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(UInt16Array array)
        {
            var builder = new UInt16Array.Builder();
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(UInt32Array array)
        {
            var builder = new UInt32Array.Builder();
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(UInt64Array array)
        {
            var builder = new UInt64Array.Builder();
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(FloatArray array)
        {
            var builder = new FloatArray.Builder();
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(DoubleArray array)
        {
            var builder = new DoubleArray.Builder();
            AppendData(
            i => array.GetValue(i),
            value => builder.Append(value),
            () => builder.Build());
        }

        public void Visit(Date32Array array)
        {
            var builder = new Date32Array.Builder();
            // A null date is copied as a null cell.
            AppendData(
            i => array.GetDateTimeOffset(i),
            value => { if (value.HasValue) builder.Append(value.Value); else builder.AppendNull(); },
            () => builder.Build());
        }

        public void Visit(Date64Array array)
        {
            var builder = new Date64Array.Builder();
            AppendData(
            i => array.GetDateTimeOffset(i),
            value => { if (value.HasValue) builder.Append(value.Value); else builder.AppendNull(); },
            () => builder.Build());
        }

        public void Visit(TimestampArray array)
        {
            // The builder reuses the source's TimestampType, so the copy keeps the same unit and
            // time zone.
            var builder = new TimestampArray.Builder((Apache.Arrow.Types.TimestampType)array.Data.DataType);
            AppendData(
            i => array.GetTimestamp(i),
            value => { if (value.HasValue) builder.Append(value.Value); else builder.AppendNull(); },
            () => builder.Build());
        }

        public void Visit(StringArray array)
        {
            var builder = new StringArray.Builder();
            // String cells are read with UTF-8 decoding; null cells are copied as null cells.
            AppendData(
            i => array.IsNull(i) ? null : array.GetStringSafe(i, System.Text.Encoding.UTF8),
            value => builder.Append(value),
            () => builder.Build());
        }

        /// <summary>
        /// Array types with no typed overload above land here, so GetSubsetArray and
        /// GetSubsetRecordBatch throw NotImplementedException for those columns.
        /// </summary>
        public void Visit(IArrowArray array)
        {
            throw new NotImplementedException();
        }
    }
}
