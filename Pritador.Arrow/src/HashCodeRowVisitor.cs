/*
 * Combines the values of one row across several Arrow columns into a single int hash.
 * GetRowHashcode stores the row index in a field, then has each column accept this visitor. The
 * typed Visit overload reads that row's value and leaves its hash in a second field, which the
 * loop then folds in. Both fields are instance state, so overlapping calls on one instance would
 * mix their rows.
 */
using System.Text;
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Pritador.Arrow;

public class HashCodeRowVisitor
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
      IArrowArrayVisitor<Date32Array>,
      IArrowArrayVisitor<Date64Array>,
      IArrowArrayVisitor<TimestampArray>,
      IArrowArrayVisitor<StringArray>
{
    private int _lastHashCode;
    private int _rowIndex;

    public int GetRowHashcode(int rowIndex, IEnumerable<IArrowArray> columns)
    {
        _rowIndex = rowIndex;

        // Starts at 17 and, for each column, multiplies by 524287 before adding, so column order
        // changes the result. One Int32 column holding 5 gives 17*524287+5 = 8912884. Larger
        // results wrap because the arithmetic is unchecked.
        int hashcode = 17;

        foreach (IArrowArray column in columns)
        {
            column.Accept(this);
            int columnHashcode = _lastHashCode;
            unchecked
            {
                hashcode = (hashcode * 524287) + columnHashcode;
            }
        }
        return hashcode;
    }

    private void SetHashCode<T>(T value) => _lastHashCode = value.GetHashCode();

    /// <summary>
    /// GetValue returns an empty nullable for a null entry, and its hash is 0, so in an Int32
    /// column a null and a zero hash alike.
    /// </summary>
    public void Visit(Int8Array array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(Int16Array array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(Int32Array array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(Int64Array array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(UInt8Array array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(UInt16Array array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(UInt32Array array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(UInt64Array array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(FloatArray array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(DoubleArray array) => this.SetHashCode(array.GetValue(_rowIndex));
    public void Visit(Date32Array array) => this.SetHashCode(array.GetDateTimeOffset(_rowIndex));
    public void Visit(Date64Array array) => this.SetHashCode(array.GetDateTimeOffset(_rowIndex));
    public void Visit(TimestampArray array) => this.SetHashCode(array.GetTimestamp(_rowIndex));
    public void Visit(StringArray array) => this.SetHashCode(array.GetStringSafe(_rowIndex, Encoding.UTF8));
    /// <summary>
    /// Column types without a typed overload here, such as Boolean or Binary, end up in this
    /// fallback and throw.
    /// </summary>
    public void Visit(IArrowArray array) => throw new NotSupportedException();
}
