/*
 * Turns Arrow arrays into lazily evaluated .NET sequences. The generic entry point dispatches on
 * the runtime array type to a typed overload, then boxes and unboxes each element through Cast<T>.
 * Typed overloads use one of two private iterators. One reads a primitive array's Values buffer
 * directly. The other calls a per-index projector that substitutes a default value for null slots.
 * Array types not listed return an empty sequence rather than throwing.
 */
using Apache.Arrow;
using Apache.Arrow.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;

namespace Pritador.Arrow.Algorithms
{
    public static class AsEnumerableAlgorithm
    {
        /// <summary>
        /// Cast&lt;T&gt; unboxes each element, so T must match the element type exactly. Asking for
        /// long from an Int32Array throws InvalidCastException, but only when the sequence is
        /// enumerated, because Cast is deferred.
        /// </summary>
        public static IEnumerable<T> AsEnumerable<T>(this IArrowArray array) => array switch
        {
            Int8Array int8Array => int8Array.AsEnumerable().Cast<T>(),
            Int16Array int16Array => int16Array.AsEnumerable().Cast<T>(),
            Int32Array int32Array => int32Array.AsEnumerable().Cast<T>(),
            Int64Array int64Array => int64Array.AsEnumerable().Cast<T>(),
            UInt8Array uint8Array => uint8Array.AsEnumerable().Cast<T>(),
            UInt16Array uint16Array => uint16Array.AsEnumerable().Cast<T>(),
            UInt32Array uint32Array => uint32Array.AsEnumerable().Cast<T>(),
            UInt64Array uint64Array => uint64Array.AsEnumerable().Cast<T>(),
            StringArray stringArray => stringArray.AsEnumerable().Cast<T>(),
            FloatArray floatArray => floatArray.AsEnumerable().Cast<T>(),
            DoubleArray doubleArray => doubleArray.AsEnumerable().Cast<T>(),
            BooleanArray booleanArray => booleanArray.AsEnumerable().Cast<T>(),
            Decimal128Array decimal128Array => decimal128Array.AsEnumerable().Cast<T>(),
            Decimal256Array decimal256Array => decimal256Array.AsEnumerable().Cast<T>(),
            BinaryArray binaryArray => binaryArray.AsEnumerable().Cast<T>(),
            Date32Array date32Array => date32Array.AsEnumerable().Cast<T>(),
            Date64Array date64Array => date64Array.AsEnumerable().Cast<T>(),
            TimestampArray timestampArray => timestampArray.AsEnumerable().Cast<T>(),
            _ => Enumerable.Empty<T>()
        };
        /// <summary>
        /// Values is indexed without consulting the validity bitmap, so null slots still yield
        /// whatever the buffer holds at that position.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static IEnumerable<T> AsEnumerable<T, TArray>(this TArray array)
        where T : struct, IEquatable<T>
        where TArray : PrimitiveArray<T>
        {
            for (int i = 0; i < array.Length; i++)
                yield return array.Values[i];
            yield break;
        }
        /// <summary>
        /// Yields projector(i) for each index from 0 to Length-1. Because this is an iterator,
        /// nothing is read from the array until enumeration starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static IEnumerable<T> AsEnumerable<T, TArray>(TArray array, Func<int, T> projector)
        where TArray : IArrowArray
        {
            for (int i = 0; i < array.Length; i++)
                yield return projector.Invoke(i);
            yield break;
        }
        /// <summary>
        /// Type arguments are given explicitly because C# cannot infer T from TArray's constraint
        /// alone.
        /// </summary>
        public static IEnumerable<sbyte> AsEnumerable(this Int8Array array) => array.AsEnumerable<sbyte, Int8Array>();
        public static IEnumerable<short> AsEnumerable(this Int16Array array) => array.AsEnumerable<short, Int16Array>();
        public static IEnumerable<int> AsEnumerable(this Int32Array array) => array.AsEnumerable<int, Int32Array>();
        public static IEnumerable<long> AsEnumerable(this Int64Array array) => array.AsEnumerable<long, Int64Array>();
        public static IEnumerable<byte> AsEnumerable(this UInt8Array array) => array.AsEnumerable<byte, UInt8Array>();
        public static IEnumerable<ushort> AsEnumerable(this UInt16Array array) => array.AsEnumerable<ushort, UInt16Array>();
        public static IEnumerable<uint> AsEnumerable(this UInt32Array array) => array.AsEnumerable<uint, UInt32Array>();
        public static IEnumerable<ulong> AsEnumerable(this UInt64Array array) => array.AsEnumerable<ulong, UInt64Array>();
        public static IEnumerable<float> AsEnumerable(this FloatArray array) => array.AsEnumerable<float, FloatArray>();
        public static IEnumerable<double> AsEnumerable(this DoubleArray array) => array.AsEnumerable<double, DoubleArray>();
        /// <summary>
        /// A null boolean slot is reported as false.
        /// </summary>
        public static IEnumerable<bool> AsEnumerable(this BooleanArray array) => AsEnumerable(array, idx => array.GetValue(idx) ?? false);
        /// <summary>
        /// A null date slot is reported as DateTime.MinValue, so it cannot be told apart from a
        /// real value of that date.
        /// </summary>
        public static IEnumerable<DateTime> AsEnumerable(this Date32Array array) => AsEnumerable(array, idx => array.GetDateTime(idx) ?? DateTime.MinValue)!;
        public static IEnumerable<DateTime> AsEnumerable(this Date64Array array) => AsEnumerable(array, idx => array.GetDateTime(idx) ?? DateTime.MinValue)!;
        /// <summary>
        /// Null timestamps become DateTimeOffset.MinValue, which has a zero
        /// offset.
        /// </summary>
        public static IEnumerable<DateTimeOffset> AsEnumerable(this TimestampArray array) => AsEnumerable(array, idx => array.GetTimestamp(idx)
            ?? DateTimeOffset.MinValue)!;
        /// <summary>
        /// A null string slot is reported as an empty string.
        /// </summary>
        public static IEnumerable<string> AsEnumerable(this StringArray array) => AsEnumerable(array, idx => array.GetString(idx) ?? string.Empty);
        /// <summary>
        /// ToArray copies each element into a fresh byte array, so callers may keep or modify the
        /// result without touching the Arrow buffers.
        /// </summary>
        public static IEnumerable<byte[]> AsEnumerable(this FixedSizeBinaryArray array) => AsEnumerable(array, idx => array.GetBytes(idx).ToArray());
        public static IEnumerable<byte[]> AsEnumerable(this BinaryArray array) => AsEnumerable(array, idx => array.GetBytes(idx).ToArray());
        /// <summary>
        /// A null decimal slot is reported as 0.
        /// </summary>
        public static IEnumerable<decimal> AsEnumerable(this Decimal128Array array) => AsEnumerable(array, idx => array.GetValue(idx) ?? 0);
        public static IEnumerable<decimal> AsEnumerable(this Decimal256Array array) => AsEnumerable(array, idx => array.GetValue(idx) ?? 0);
    }
}
