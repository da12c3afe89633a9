/*
 * Builds a new array by passing each valid element of a source array through a mapping function
 * and appending the result to a builder. The first overload derives that builder from the
 * destination type.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;

namespace Pritador.Arrow.Algorithms;

public static class MapAlgorithm {
    /// <summary>
    /// 変換アルゴリズム
    /// </summary>
    public static IArrowArray Map<TSrc, TDest>(this IArrowArray array, Func<TSrc, TDest> map, Func<TSrc, TDest>? defaultMap = default) {
        IArrowArrayBuilder builder = typeof(TDest).ToArrowType().BuilderOf();
        return array.Map(builder, map, defaultMap);
    }

    /// <summary>
    /// 変換アルゴリズム
    /// </summary>
    public static IArrowArray Map<TSrc, TDest>(this IArrowArray array, IArrowArrayBuilder builder, Func<TSrc, TDest> map, Func<TSrc, TDest>? defaultMap = default) {
        for (int i = 0; i < array.Length; i++) {
            // A null slot becomes a null unless defaultMap is given; in that case the slot's value
            // goes through defaultMap instead.
            if (!array.IsValid(i)) {
                if(defaultMap is not null) {
                    TSrc src = (TSrc)array.GetValue(i)!;
                    TDest dest = defaultMap(src);
                    builder.Append(dest!);
                }
                else {
                    builder.AppendNull();
                }

                continue;
            }
            
            TSrc value = (TSrc)array.GetValue(i)!;
            TDest x = map(value);
            builder.Append(x!);
        }

        return builder.Build();
    }
}
