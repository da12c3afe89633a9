using Apache.Arrow;
using Array = Apache.Arrow.Array;

namespace Pritador.Arrow.Algorithms;

// ReSharper disable once InconsistentNaming
public static class HashAlgorithm {
    /// <summary>
    /// <see cref="RecordBatch"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(this RecordBatch recordBatch) {
        // Field hashes are added before column hashes, so equal data under different names or
        // types hashes differently.
        HashCode hashCode = new();

        for (int i = 0; i < recordBatch.ColumnCount; i++)
            hashCode.Add(FieldEqualityComparer.Instance.GetHashCode(recordBatch.Schema.GetFieldByIndex(i)));

        for (int i = 0; i < recordBatch.ColumnCount; i++)
            hashCode.Add(recordBatch.Column(i).ToHashCode());

        return hashCode.ToHashCode();
    }
    
    /// <summary>
    /// <see cref="Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode<T>(this T array) where T : class, IArrowArray {
        // Dispatch on the runtime type to the typed overloads below; other types hash as 0.
        return array switch {
            Int64Array x => ToHashCode(x),
            Int32Array x => ToHashCode(x),
            Int16Array x => ToHashCode(x),
            Int8Array x => ToHashCode(x),
            UInt64Array x => ToHashCode(x),
            UInt32Array x => ToHashCode(x),
            UInt16Array x => ToHashCode(x),
            UInt8Array x => ToHashCode(x),
            FloatArray x => ToHashCode(x),
            DoubleArray x => ToHashCode(x),
            BinaryArray x => ToHashCode(x),
            TimestampArray x => ToHashCode(x),
            Date32Array x => ToHashCode(x),
            Date64Array x => ToHashCode(x),
            _ => 0,
        };
    }

    /// <summary>
    /// <see cref="Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode<T>(this T array, Func<T, int, int> hasher) where T : class, IArrowArray {
        // Null slots are skipped without adding anything, so [1,null,2] and [1,2] produce the same
        // hash.
        HashCode hashCode = new();

        for (int i = 0; i < array.Length; i++)
            if (!array.IsNull(i)) {
                // The hasher gets the array and index so it can read typed values without boxing.
                int value = hasher(array, i);
                hashCode.Add(value);
            }

        return hashCode.ToHashCode();
    }

    /// <summary>
    /// <see cref="PrimitiveArray{T}" /> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode<T>(PrimitiveArray<T> array) where T : struct, IEquatable<T> {
        HashCode hashCode = new();

        for (int i = 0; i < array.Length; i++)
            if (!array.IsNull(i))
                hashCode.Add(array.GetValue(i));

        return hashCode.ToHashCode();
    }

    /// <summary>
    /// <see cref="Int64Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(Int64Array x) => ToHashCode<long>(x);

    /// <summary>
    /// <see cref="Int32Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(Int32Array x) => ToHashCode<int>(x);

    /// <summary>
    /// <see cref="Int16Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(Int16Array x) => ToHashCode<short>(x);

    /// <summary>
    /// <see cref="Int8Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(Int8Array x) => ToHashCode<sbyte>(x);

    /// <summary>
    /// <see cref="UInt64Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(UInt64Array x) => ToHashCode<ulong>(x);
    
    /// <summary>
    /// <see cref="UInt32Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(UInt32Array x) => ToHashCode<uint>(x);

    /// <summary>
    /// <see cref="UInt16Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(UInt16Array x) => ToHashCode<ushort>(x);

    /// <summary>
    /// <see cref="UInt8Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(UInt8Array x) => ToHashCode<byte>(x);

    /// <summary>
    /// <see cref="FloatArray"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(FloatArray x) => ToHashCode<float>(x);

    /// <summary>
    /// <see cref="DoubleArray"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(DoubleArray x) => ToHashCode<double>(x);

    /// <summary>
    /// <see cref="BinaryArray"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(BinaryArray x) {
        HashCode hashCode = new();

        // Nulls are not skipped here; each slot's bytes are added as they are.
        for (int i = 0; i < x.Length; i++)
            hashCode.AddBytes(x.GetBytes(i));

        return hashCode.ToHashCode();
    }

    /// <summary>
    /// <see cref="StringArray"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(StringArray x) => ToHashCode((BinaryArray)x);

    /// <summary>
    /// <see cref="TimestampArray"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(TimestampArray x) => ToHashCode<long>(x);

    /// <summary>
    /// <see cref="Date32Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(Date32Array x) => ToHashCode<int>(x);

    /// <summary>
    /// <see cref="Date64Array"/> に対するハッシュコードを取得する
    /// </summary>
    public static int ToHashCode(Date64Array x) => ToHashCode<long>(x);
}
