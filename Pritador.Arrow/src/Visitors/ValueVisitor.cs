/*
 * Reads the value at one fixed row of an Arrow array as a boxed object. The row is set once in the
 * constructor. The caller has an array accept the visitor and then reads Result, and can reuse the
 * instance on other columns for the same row.
 */
using System.Text;
using Apache.Arrow;

namespace Pritador.Arrow.Visitors;

public class ValueVisitor
    : IArrowArrayVisitor<Int8Array>,
      IArrowArrayVisitor<Int16Array>,
      IArrowArrayVisitor<Int32Array>,
      IArrowArrayVisitor<Int64Array>,
      IArrowArrayVisitor<UInt8Array>,
      IArrowArrayVisitor<UInt16Array>,
      IArrowArrayVisitor<UInt32Array>,
      IArrowArrayVisitor<UInt64Array>,
      IArrowArrayVisitor<FloatArray>,
      IArrowArrayVisitor<DoubleArray>,
      IArrowArrayVisitor<BooleanArray>,
      IArrowArrayVisitor<StringArray>,
      IArrowArrayVisitor<TimestampArray>,
      IArrowArrayVisitor<Date32Array>,
      IArrowArrayVisitor<Date64Array>,
      IArrowArrayVisitor<BinaryArray>
{
    private readonly int RowIndex;

    public ValueVisitor(int index)
    {
        this.RowIndex = index;
    }

    public Object? Result { get; private set; }

    /// <summary>
    /// Boxes the nullable returned by GetValue, so a null entry gives a null Result and a valid one
    /// gives a boxed number.
    /// </summary>
    private void SetPrimitiveArrayResult<T>(PrimitiveArray<T> array)
        where T : struct, IEquatable<T> =>
        this.Result = array.GetValue(this.RowIndex);

    public void Visit(Int8Array array) => this.SetPrimitiveArrayResult(array);
    public void Visit(Int16Array array) => this.SetPrimitiveArrayResult(array);
    public void Visit(Int32Array array) => this.SetPrimitiveArrayResult(array);
    public void Visit(Int64Array array) => this.SetPrimitiveArrayResult(array);
    /// <summary>
    /// Date and timestamp arrays take the primitive path, so Result holds the raw stored number,
    /// not a DateTime: an int for Date32 and a long for Date64 and Timestamp.
    /// </summary>
    public void Visit(Date32Array array) => this.SetPrimitiveArrayResult(array);
    public void Visit(Date64Array array) => this.SetPrimitiveArrayResult(array);
    public void Visit(TimestampArray array) => this.SetPrimitiveArrayResult(array);
    public void Visit(UInt8Array array) => this.SetPrimitiveArrayResult(array);
    public void Visit(UInt16Array array) => this.SetPrimitiveArrayResult(array);
    public void Visit(UInt32Array array) => this.SetPrimitiveArrayResult(array);
    public void Visit(UInt64Array array) => this.SetPrimitiveArrayResult(array);
    public void Visit(FloatArray array) => this.SetPrimitiveArrayResult(array);
    public void Visit(DoubleArray array) => this.SetPrimitiveArrayResult(array);
    public void Visit(BooleanArray array) => this.Result = array.GetValue(this.RowIndex);
    public void Visit(StringArray array) => this.Result = array.GetStringSafe(this.RowIndex, Encoding.UTF8);
    /// <summary>
    /// Null entries are checked first. Otherwise the bytes are copied into a new array, so Result
    /// does not point into the Arrow buffer.
    /// </summary>
    public void Visit(BinaryArray array) =>
        this.Result = array.IsNull(this.RowIndex) ? null : array.GetBytes(this.RowIndex).ToArray();
    /// <summary>
    /// Unsupported types throw and leave Result at its previous value.
    /// </summary>
    public void Visit(IArrowArray array) => throw new NotSupportedException();
}
