using Apache.Arrow;
using Pritador.Abstractions;

namespace Pritador.Arrow.Algorithms;

public enum SubsetKind
{
    Count,
    Percent
}

public enum SubsetDirection
{
    Top,
    Bottom
}

/// <summary>
/// A row count, or a percentage of the rows, to skip or take.
/// </summary>
public readonly record struct Subset(SubsetKind Kind, double Value);

public static class SubsetAlgorithm
{
    // Both counts and percentages round up. For example, 25 percent of 10 rows gives 3 rows.
    private static int CalculateOffset(Subset subset, int length) => subset.Kind == SubsetKind.Count
        ? (int)Math.Ceiling(subset.Value)
        : subset.Kind == SubsetKind.Percent
            ? (int)Math.Ceiling(length * subset.Value / 100d)
            : 0;

    /// <summary>
    /// Skip rows from the top, then take rows; empty when skip and take do not fit in the batch.
    /// </summary>
    public static Maybe<RecordBatch> TopSubset(this RecordBatch data, Subset skip, Subset take) =>
        TrySubset(data, skip, take, SubsetDirection.Top);

    /// <summary>
    /// Skip rows from the bottom, then take the rows above them; empty when they do not fit.
    /// </summary>
    public static Maybe<RecordBatch> BottomSubset(this RecordBatch data, Subset skip, Subset take) =>
        TrySubset(data, skip, take, SubsetDirection.Bottom);

    private static Maybe<RecordBatch> TrySubset(RecordBatch data, Subset skip, Subset take, SubsetDirection direction) =>
        CalculateOffset(skip, data.Length) + CalculateOffset(take, data.Length) <= data.Length
            ? new Maybe<RecordBatch>(RecordBatchExtensions.Subset(data, skip, take, direction))
            : Maybe<RecordBatch>.None;

    /// <summary>
    /// Create an array based on the length we want to take
    /// </summary>
    public static TArray Subset<TArray>(this TArray array, Subset skip, Subset take, SubsetDirection direction = SubsetDirection.Top)
        where TArray : class, IArrowArray
    {
        var length = array.Length;

        var takeLength = CalculateOffset(take, length);
        var skipLength = CalculateOffset(skip, length);

        // For Bottom, the slice ends skipLength before the end. For example, with length 10, skip
        // 2 and take 3, the offset is 5 and the limit is 8, giving rows 5 to 7.
        var offset = direction == SubsetDirection.Top ? skipLength : array.Length - (skipLength + takeLength);

        var limit = direction == SubsetDirection.Top ? skipLength + takeLength : length - skipLength;

        return array.Subset(offset, limit - offset);
    }

    /// <summary>
    /// Subset the Array based on the length we want to take
    /// </summary>
    public static TArray Subset<TArray>(this TArray array, int offset, int length)
        where TArray : class, IArrowArray
    {
        // When the whole array is asked for, the same instance is returned without copying.
        if (offset == 0 && length == array.Length)
            return array;

        var builder = array.BuilderOf();

        // Values are copied one at a time into a new builder, so the result does not share buffers
        // with the source.
        for (var i = offset; i < offset + length; i++)
            array.AppendTo(i, builder);

        return builder.Build().Cast<TArray>();
    }
}
