/*
 * Compares one element of an Arrow array with one element of another array of the same kind,
 * returning a negative, zero or positive int. The generic entry point picks a typed overload from
 * the runtime type of the left array and casts the right array to the same type, so both arrays
 * must share a type. Unlisted types throw NotImplementedException. Each typed overload reads the
 * two values directly and uses the .NET comparison of that value type.
 */
using Apache.Arrow;

namespace Pritador.Arrow.Algorithms;

public static class CompareToAlgorithm {
    /// <summary>
    /// Compares the specified element of this array with an element of another.
    /// </summary>
    public static int CompareTo<T>(this T lhs, int i, T rhs, int j) where T : class, IArrowArray {
        // StringArray derives from BinaryArray in Apache.Arrow, so its case must stay above the
        // BinaryArray case or strings would be compared as raw bytes. Only lhs drives the
        // dispatch, and rhs is expected to match it.
        return lhs switch {
            StringArray => lhs.Cast<StringArray>().CompareTo(i, rhs.Cast<StringArray>(), j),
            Int64Array => lhs.Cast<Int64Array>().CompareTo(i, rhs.Cast<Int64Array>(), j),
            Int32Array => lhs.Cast<Int32Array>().CompareTo(i, rhs.Cast<Int32Array>(), j),
            Int16Array => lhs.Cast<Int16Array>().CompareTo(i, rhs.Cast<Int16Array>(), j),
            Int8Array => lhs.Cast<Int8Array>().CompareTo(i, rhs.Cast<Int8Array>(), j),
            UInt64Array => lhs.Cast<UInt64Array>().CompareTo(i, rhs.Cast<UInt64Array>(), j),
            UInt32Array => lhs.Cast<UInt32Array>().CompareTo(i, rhs.Cast<UInt32Array>(), j),
            UInt16Array => lhs.Cast<UInt16Array>().CompareTo(i, rhs.Cast<UInt16Array>(), j),
            UInt8Array => lhs.Cast<UInt8Array>().CompareTo(i, rhs.Cast<UInt8Array>(), j),
            FloatArray => lhs.Cast<FloatArray>().CompareTo(i, rhs.Cast<FloatArray>(), j),
            DoubleArray => lhs.Cast<DoubleArray>().CompareTo(i, rhs.Cast<DoubleArray>(), j),
            BinaryArray => lhs.Cast<BinaryArray>().CompareTo(i, rhs.Cast<BinaryArray>(), j),
            BooleanArray => lhs.Cast<BooleanArray>().CompareTo(i, rhs.Cast<BooleanArray>(), j),
            TimestampArray => lhs.Cast<TimestampArray>().CompareTo(i, rhs.Cast<TimestampArray>(), j),
            Date32Array => lhs.Cast<Date32Array>().CompareTo(i, rhs.Cast<Date32Array>(), j),
            Date64Array => lhs.Cast<Date64Array>().CompareTo(i, rhs.Cast<Date64Array>(), j),
            _ => throw new NotImplementedException($"Type {lhs.Data.DataType.TypeId.ToHumanReadableString()} is not supported"),
        };
    }

    public static int CompareTo(this Int64Array lhs, int i, Int64Array rhs, int j) {
        // Values is read without consulting the validity bitmap, so a null slot compares by
        // whatever its buffer holds; the join checks IsNull before calling in.
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this UInt64Array lhs, int i, UInt64Array rhs, int j) {
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this Int32Array lhs, int i, Int32Array rhs, int j) {
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this Int16Array lhs, int i, Int16Array rhs, int j) {
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this Int8Array lhs, int i, Int8Array rhs, int j) {
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this UInt32Array lhs, int i, UInt32Array rhs, int j) {
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this UInt16Array lhs, int i, UInt16Array rhs, int j) {
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this UInt8Array lhs, int i, UInt8Array rhs, int j) {
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this FloatArray lhs, int i, FloatArray rhs, int j) {
        // float.CompareTo places NaN below every other value and equal to itself, so NaN keys
        // still give a total order.
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this DoubleArray lhs, int i, DoubleArray rhs, int j) {
        return lhs.Values[i].CompareTo(rhs.Values[j]);
    }

    public static int CompareTo(this BooleanArray lhs, int i, BooleanArray rhs, int j) {
        // A null slot becomes false through GetValueOrDefault, so null compares equal to false and
        // below true.
        return lhs.GetValue(i).GetValueOrDefault().CompareTo(rhs.GetValue(j).GetValueOrDefault());
    }

    public static int CompareTo(this BinaryArray lhs, int i, BinaryArray rhs, int j) {
        // Bytes are compared one by one as unsigned values, and a prefix sorts first, e.g. {1,2}
        // before {1,2,0}.
        return lhs.GetBytes(i).SequenceCompareTo(rhs.GetBytes(j));
    }

    public static int CompareTo(this StringArray lhs, int i, StringArray rhs, int j) {
        // Ordinal comparison uses UTF-16 code units with no culture rules, so "B" sorts before
        // "a".
        return string.Compare(lhs.GetString(i), rhs.GetString(j), StringComparison.Ordinal);
    }

    public static int CompareTo(this TimestampArray lhs, int i, TimestampArray rhs, int j) {
        return lhs.GetTimestampUnchecked(i).CompareTo(rhs.GetTimestampUnchecked(j));
    }

    public static int CompareTo(this Date32Array lhs, int i, Date32Array rhs, int j) {
        // Null slots become the value type's default through GetValueOrDefault, so they compare as
        // that default rather than as missing.
        return lhs.GetValue(i).GetValueOrDefault().CompareTo(rhs.GetValue(j).GetValueOrDefault());
    }

    public static int CompareTo(this Date64Array lhs, int i, Date64Array rhs, int j) {
        return lhs.GetValue(i).GetValueOrDefault().CompareTo(rhs.GetValue(j).GetValueOrDefault());
    }
}
