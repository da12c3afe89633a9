/*
 * Concatenates Arrow data end to end: whole record batches column by column, or single arrays
 * element by element. The batch overloads check that the schemas match and gather each named
 * column across the batches. They then pass it to the array overloads, which copy every element
 * into a builder obtained from the first array. The built columns are assembled into a new
 * RecordBatch.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;

namespace Pritador.Arrow.Algorithms;

/// <summary>
/// 結合アルゴリズム
/// </summary>
public static class ConcatAlgorithm {
    /// <summary>
    /// 複数のバッチを結合する
    /// </summary>
    public static RecordBatch Concat(ArraySegment<RecordBatch> batches, MemoryAllocator allocator = default) {
        ArgumentNullException.ThrowIfNull(batches);
        
        // A single batch is returned as is, without copying. An empty segment throws here on index
        // 0.
        if (batches.Count < 2) // 若干の最適化
            return batches[0];

        Schema schema = batches[0].Schema;

        if (!batches.All(x => SchemaEqualityComparer.Instance.Equals(schema, x.Schema)))
            throw new ArgumentException("All batches must have the same schema");

        RecordBatch.Builder builder = new RecordBatch.Builder(allocator);

        // The pool may return a larger array than requested, so only the first batches.Count slots
        // are filled and passed on.
        IArrowArray[] columns = System.Buffers.ArrayPool<IArrowArray>.Shared.Rent(batches.Count);

        try {
            foreach ((string name, Field field) in schema.Fields) {
                for (int i = 0; i < batches.Count; i++)
                    columns[i] = batches[i].Column(name);

                // The range copies the filled slots into a new array, which converts to an
                // ArraySegment, so extra pooled slots never reach the array overload.
                IArrowArray column = Concat(columns[..batches.Count]);
                builder.Append(name, field.IsNullable, column);
            }

            return builder.Build();
        }
        finally {
            System.Buffers.ArrayPool<IArrowArray>.Shared.Return(columns);
        }
    }

    /// <summary>
    /// 2つのバッチを結合する
    /// </summary>
    public static RecordBatch? Concat(this RecordBatch? lhs, RecordBatch? rhs, MemoryAllocator allocator = default) {
        if (lhs is null || rhs is null)
            return default;

        if (!SchemaEqualityComparer.Instance.Equals(lhs.Schema, rhs.Schema))
            throw new ArgumentException("All batches must have the same schema");

        Schema schema = lhs.Schema;

        RecordBatch.Builder builder = new RecordBatch.Builder(allocator);

        foreach ((string name, _) in schema.Fields) {
            IArrowArray lcolumn = lhs.Column(name);
            IArrowArray rcolumn = rhs.Column(name);

            IArrowArray column = Concat(lcolumn, rcolumn, allocator);
            // Output nullability follows the data rather than the schema flag: the field is marked
            // nullable only when either input column actually holds a null.
            builder.Append(name, lcolumn.NullCount > 0 || rcolumn.NullCount > 0, column);
        }

        return builder.Build();
    }

    /// <summary>
    /// Collection上の配列を結合する
    /// </summary>
    public static IArrowArray Concat(ArraySegment<IArrowArray> arrays) {
        IArrowArray first = arrays[0];
        
        IArrowArrayBuilder builder = first.BuilderOf();
        int total = first.Length;

        builder.Reserve(total);

        // Elements are copied in segment order, so arrays [1,2] and [3] give [1,2,3].
        foreach (IArrowArray array in arrays)
        for (int i = 0; i < array.Length; i++)
            array.AppendTo(i, builder);

        return builder.Build();
    }

    /// <summary>
    /// 配列の結合
    /// </summary>
    public static IArrowArray Concat(this IArrowArray lhs, IArrowArray rhs, MemoryAllocator allocator = default) {
        IArrowArrayBuilder builder = lhs.BuilderOf();

        builder.Reserve(lhs.Length);

        for (int i = 0; i < lhs.Length; i++)
            lhs.AppendTo(i, builder);

        for (int i = 0; i < rhs.Length; i++)
            rhs.AppendTo(i, builder);

        return builder.Build();
    }
}
