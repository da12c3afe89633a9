/*
 * Reads one cell of a numeric Arrow array into a HysteresisOperator.ValueHolder, widening it by
 * kind. Signed integers go to Int64Value, unsigned integers go to UIn64Value, and float or double
 * values go to Float64. SetValue records the row and the holder in fields, then lets the array
 * dispatch to the matching Visit overload. That overload writes exactly one holder member and
 * leaves the others as they were.
 */
using System;
using Apache.Arrow;

namespace Pritador.Fusion.Pipeline.Standard.Hysteresis
{
    public class ValueSetVisitor :
        IArrowArrayVisitor<Int8Array>,
        IArrowArrayVisitor<Int16Array>,
        IArrowArrayVisitor<Int32Array>,
        IArrowArrayVisitor<Int64Array>,
        IArrowArrayVisitor<UInt8Array>,
        IArrowArrayVisitor<UInt16Array>,
        IArrowArrayVisitor<UInt32Array>,
        IArrowArrayVisitor<UInt64Array>,
        IArrowArrayVisitor<FloatArray>,
        IArrowArrayVisitor<DoubleArray>
    {
        private int _row;
        private HysteresisOperator.ValueHolder _valueHolder;

        public void SetValue(IArrowArray array, int row, HysteresisOperator.ValueHolder valueHolder)
        {
            // Only negative rows are rejected here, and a row past the array's end is not checked
            // before the read.
            if (row < 0) throw new ArgumentOutOfRangeException(nameof(row));

            _row = row;
            _valueHolder = valueHolder ?? throw new ArgumentNullException(nameof(valueHolder));

            array.Accept(this);
        }

        public void Visit(Int8Array array)
        {
            // Calling .Value on the nullable result throws InvalidOperationException when the cell
            // is null, so callers must pass rows that hold values.
            _valueHolder.Int64Value = array.GetValue(_row).Value;
        }

        public void Visit(Int16Array array)
        {
            _valueHolder.Int64Value = array.GetValue(_row).Value;
        }

        public void Visit(Int32Array array)
        {
            _valueHolder.Int64Value = array.GetValue(_row).Value;
        }

        public void Visit(Int64Array array)
        {
            _valueHolder.Int64Value = array.GetValue(_row).Value;
        }

        public void Visit(UInt8Array array)
        {
            // Unsigned values widen to ulong without any change, for example byte 255 is stored as
            // 255.
            _valueHolder.UIn64Value = array.GetValue(_row).Value;
        }

        public void Visit(UInt16Array array)
        {
            _valueHolder.UIn64Value = array.GetValue(_row).Value;
        }

        public void Visit(UInt32Array array)
        {
            _valueHolder.UIn64Value = array.GetValue(_row).Value;
        }

        public void Visit(UInt64Array array)
        {
            _valueHolder.UIn64Value = array.GetValue(_row).Value;
        }

        public void Visit(FloatArray array)
        {
            // A float widens exactly to double, so 0.1f is stored as 0.100000001490116..., not as
            // 0.1.
            _valueHolder.Float64 = array.GetValue(_row).Value;
        }

        public void Visit(DoubleArray array)
        {
            _valueHolder.Float64 = array.GetValue(_row).Value;
        }

        /// <summary>
        /// Date, timestamp, string and any other array types without a typed overload end here and
        /// throw NotImplementedException.
        /// </summary>
        public void Visit(IArrowArray array)
        {
            throw new NotImplementedException();
        }
    }
}
