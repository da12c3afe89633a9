/*
 * Each typed Visit passes a widening lambda to Average, which scans every slot, skips nulls and
 * replaces Result with a new one-row DoubleArray; calling Visit again discards the previous
 * result, so Result reflects only the last column visited.
 */
using Apache.Arrow;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Computes the mean of a numeric column. Result holds one double: the mean of the non-null values,
/// or null when there are none. Other column types throw NotSupportedException.
/// </summary>
public class AverageVisitor :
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
    /// <summary>
    /// Null until a supported Visit runs; the unsupported overload throws before touching it.
    /// </summary>
    public IArrowArray Result { get; private set; } = null!;

    private void Average<T>(PrimitiveArray<T> array, Func<T, double> toDouble)
        where T : struct, IEquatable<T>
    {
        // Accumulating in double keeps integer columns from overflowing the running total.
        var sum = 0d;
        var count = 0;

        for (var i = 0; i < array.Length; i++)
        {
            var value = array.GetValue(i);
            if (value.HasValue)
            {
                sum += toDouble(value.Value);
                count++;
            }
        }

        var builder = new DoubleArray.Builder();
        // Example: [2, null, 4] gives sum 6, count 2, mean 3.0; an empty or all-null column yields
        // one null instead of dividing by zero.
        Result = (count == 0 ? builder.AppendNull() : builder.Append(sum / count)).Build();
    }

    public void Visit(Int8Array array) => Average(array, x => x);
    public void Visit(Int16Array array) => Average(array, x => x);
    public void Visit(Int32Array array) => Average(array, x => x);
    public void Visit(Int64Array array) => Average(array, x => x);
    public void Visit(UInt8Array array) => Average(array, x => x);
    public void Visit(UInt16Array array) => Average(array, x => x);
    public void Visit(UInt32Array array) => Average(array, x => x);
    public void Visit(UInt64Array array) => Average(array, x => x);
    public void Visit(FloatArray array) => Average(array, x => x);
    public void Visit(DoubleArray array) => Average(array, x => x);

    /// <summary>
    /// Arrays without a typed overload land here; the message names their Arrow type.
    /// </summary>
    public void Visit(IArrowArray array)
    {
        throw new NotSupportedException($"Cannot average a column of type <{array.Data.DataType.Name}>");
    }
}
