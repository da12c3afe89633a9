/*
 * Each typed Visit routes to Signed, Unsigned or Floating, which fold the values through the
 * generic Sum at a wide accumulator type and append a one-value column, flagged non-nullable, to
 * the shared builder under the constructor's column name; each call appends another column to that
 * same builder.
 */
using Apache.Arrow;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Appends the sum of a numeric column's non-null values to the batch builder as a one-row column of
/// the same name: signed integers sum as Int64, unsigned ones as UInt64, floats as Double. Other
/// column types throw NotSupportedException.
/// </summary>
public class SumVisitor(string column, RecordBatch.Builder builder) :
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
    /// Starts at default(TSum), which is zero for long, ulong and double, and skips null slots, so
    /// an empty or all-null column sums to 0 rather than null.
    /// </summary>
    private static TSum Sum<T, TSum>(PrimitiveArray<T> array, Func<TSum, T, TSum> add)
        where T : struct, IEquatable<T>
        where TSum : struct
    {
        TSum sum = default;

        for (var i = 0; i < array.Length; i++)
        {
            var value = array.GetValue(i);
            if (value.HasValue)
            {
                // Example: Int8 [3, null, -5] widens each value to long and totals -2.
                sum = add(sum, value.Value);
            }
        }

        return sum;
    }

    /// <summary>
    /// Passing false as the nullable flag holds because the appended column always has exactly one
    /// non-null value.
    /// </summary>
    private void Signed<T>(PrimitiveArray<T> array, Func<T, long> widen) where T : struct, IEquatable<T>
        => builder.Append(column, false, new Int64Array.Builder().Append(Sum<T, long>(array, (s, x) => s + widen(x))).Build());

    private void Unsigned<T>(PrimitiveArray<T> array, Func<T, ulong> widen) where T : struct, IEquatable<T>
        => builder.Append(column, false, new UInt64Array.Builder().Append(Sum<T, ulong>(array, (s, x) => s + widen(x))).Build());

    private void Floating<T>(PrimitiveArray<T> array, Func<T, double> widen) where T : struct, IEquatable<T>
        => builder.Append(column, false, new DoubleArray.Builder().Append(Sum<T, double>(array, (s, x) => s + widen(x))).Build());

    public void Visit(Int8Array array) => Signed(array, x => x);
    public void Visit(Int16Array array) => Signed(array, x => x);
    public void Visit(Int32Array array) => Signed(array, x => x);
    public void Visit(Int64Array array) => Signed(array, x => x);
    /// <summary>
    /// UInt8 through UInt32 widen implicitly to ulong, so unsigned totals never pass through a
    /// signed type.
    /// </summary>
    public void Visit(UInt8Array array) => Unsigned(array, x => x);
    public void Visit(UInt16Array array) => Unsigned(array, x => x);
    public void Visit(UInt32Array array) => Unsigned(array, x => x);
    public void Visit(UInt64Array array) => Unsigned(array, x => x);
    /// <summary>
    /// Float values widen to double, so float totals accumulate in double precision.
    /// </summary>
    public void Visit(FloatArray array) => Floating(array, x => x);
    public void Visit(DoubleArray array) => Floating(array, x => x);

    /// <summary>
    /// Arrays without a typed overload land here and append nothing to the builder.
    /// </summary>
    public void Visit(IArrowArray array)
    {
        throw new NotSupportedException($"Cannot sum a column of type <{array.Data.DataType.Name}>");
    }
}
