/*
 * Extension helpers for Apache Arrow arrays that build arrays from a parsed string, wrap a whole
 * array as a single list entry, and read cells back as CLR objects. The generic GetValue
 * dispatches on the concrete array type. Its string, timestamp and list branches call the helpers
 * defined here. ToListArray feeds each value read by GetValue into AppendObjectAlgorithm, so that
 * algorithm must accept every type GetValue can return. Strings are decoded with a strict UTF-8
 * encoding unless the caller passes another one.
 */
using System.Numerics;
using System.Text;

using Apache.Arrow;
using Apache.Arrow.Types;

using Pritador.Arrow.Algorithms;

namespace Pritador.Arrow;

public static class ArrayExtensions
{
    /// <summary>
    /// The arguments mean no byte order mark and throw on invalid bytes, so malformed UTF-8 raises
    /// a DecoderFallbackException instead of turning into replacement characters.
    /// </summary>
    private static readonly Encoding DefaultEncoding = new UTF8Encoding(false, true);

    public static bool IsSameType(this IArrowArray array, IArrowArray other)
    {
        return array.Data.DataType.Equals(other.Data.DataType);
    }

    /// <summary>
    /// Parses the value once and repeats it count times. For example, ("7", Int32, 3) gives [7, 7,
    /// 7]. Parsing uses the current culture, and bad or out-of-range text throws, for example "300"
    /// for UInt8. A count of zero yields an empty array, and a negative count throws from
    /// Enumerable.Repeat.
    /// </summary>
    public static IArrowArray ToArrowArray(this string value, ArrowTypeId typeId, int count = 1)
    {
        return typeId switch
        {
            ArrowTypeId.String => new StringArray.Builder().AppendRange(Enumerable.Repeat(value, count), Encoding.UTF8).Build(),
            ArrowTypeId.UInt8 => new UInt8Array.Builder().AppendRange(Enumerable.Repeat(byte.Parse(value), count)).Build(),
            ArrowTypeId.UInt16 => new UInt16Array.Builder().AppendRange(Enumerable.Repeat(ushort.Parse(value), count)).Build(),
            ArrowTypeId.UInt32 => new UInt32Array.Builder().AppendRange(Enumerable.Repeat(uint.Parse(value), count)).Build(),
            ArrowTypeId.UInt64 => new UInt64Array.Builder().AppendRange(Enumerable.Repeat(ulong.Parse(value), count)).Build(),
            ArrowTypeId.Int8 => new Int8Array.Builder().AppendRange(Enumerable.Repeat(sbyte.Parse(value), count)).Build(),
            ArrowTypeId.Int16 => new Int16Array.Builder().AppendRange(Enumerable.Repeat(short.Parse(value), count)).Build(),
            ArrowTypeId.Int32 => new Int32Array.Builder().AppendRange(Enumerable.Repeat(int.Parse(value), count)).Build(),
            ArrowTypeId.Int64 => new Int64Array.Builder().AppendRange(Enumerable.Repeat(long.Parse(value), count)).Build(),
            ArrowTypeId.Float => new FloatArray.Builder().AppendRange(Enumerable.Repeat(float.Parse(value), count)).Build(),
            ArrowTypeId.Double => new DoubleArray.Builder().AppendRange(Enumerable.Repeat(double.Parse(value), count)).Build(),
            ArrowTypeId.Boolean => new BooleanArray.Builder().AppendRange(Enumerable.Repeat(bool.Parse(value), count)).Build(),
            _ => throw new InvalidOperationException($"Data type <{typeId}> cannot be parsed from a string"),
        };
    }

    public static ListArray ToListArray(this IArrowArray array)
    {
        // The list's element type is the source array's own data type.
        var builder = new ListArray.Builder(array.Data.DataType);
        // A single Append opens one list slot, and every later value lands in it. The result
        // therefore has length 1; for example, Int32 [1, null, 3] becomes one entry holding [1,
        // null, 3].
        builder.Append();
        for (var i = 0; i < array.Length; i++)
        {
            if (array.IsValid(i))
            {
                AppendObjectAlgorithm.Append(builder.ValueBuilder, array.GetValue(i));
            }
            else
            {
                // Nulls are appended explicitly so element positions match the source.
                builder.ValueBuilder.AppendNull();
            }
        }

        return builder.Build();
    }

    /// <summary>
    /// Uses the strict default decoder unless an encoding is supplied, so invalid bytes throw here
    /// rather than being silently replaced.
    /// </summary>
    public static string GetStringSafe(this StringArray array, int index, Encoding? encoding = null)
    {
        ReadOnlySpan<byte> bytes = array.GetBytes(index);
        return (encoding ?? DefaultEncoding).GetString(bytes.ToArray());
    }

    public static string GetReadableArrayType(this IArrowArray array)
    {
        // The visitor fills in Type during Accept, so Type is read only after the visit.
        var visitor = new ReadableArrowArrayTypeVisitor();
        array.Accept(visitor);
        return visitor.Type;
    }

    public static object GetValue(this ListArray array, int index)
    {
        var values = array.GetSlicedValues(index);
        // A null slot returns null even though the return type is non-nullable.
        if (values is null)
        {
            return null!;
        }

        // Each element goes through the generic GetValue dispatch, so a list of lists comes back
        // as nested object arrays.
        var result = new object?[values.Length];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = values.GetValue(i);
        }

        return result;
    }

    public static DateTimeOffset? GetDateTimeOffset(this TimestampArray array, int index)
    {
        var offset = array.GetTimestamp(index);
        if (!offset.HasValue)
        {
            // A null timestamp yields a null DateTimeOffset.
            return default;
        }

        // The time zone comes from the column's TimestampType, not from the individual value.
        var timeZoneId = ((TimestampType)array.Data.DataType).Timezone;
        // The value is converted only when a zone id is present and this system can resolve it.
        // Otherwise the offset is returned exactly as GetTimestamp produced it, so the same data
        // can read differently on machines with different zone databases.
        return timeZoneId is not null && TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var timeZone)
            ? TimeZoneInfo.ConvertTime(offset.Value, timeZone)
            : offset;
    }

    /// <summary>
    /// Gets the value at the specified index as a CLR object, allowing usage
    /// of array extension methods within generic code when the concrete typing
    /// of the array is unknown.
    ///
    /// Binary data is encoded as byte arrays.
    ///
    /// Do not use this method inside IEnumerable iteration over an Array, as the
    /// type switch is too expensive for tight loops.
    /// </summary>
    /// <typeparam name="TArray">The type of the array, must be an
    /// IArrowArray.</typeparam>
    /// <param name="array">The array to get the value from.</param>
    /// <param name="index">The index of the value to get.</param>
    /// <returns>The value at the specified index as a CLR object.</returns>
    /// <exception cref="NotImplementedException">Thrown when the array type is
    /// not supported. Can occur because Struct and Union types are not
    /// yet handled.</exception>
    public static object? GetValue<TArray>(this TArray array, int index) where TArray : class, IArrowArray
    {
        // Strings and binary values check IsNull first, and binary bytes are copied into a new
        // array that the caller owns.
        return array switch
        {
            BooleanArray booleanArray => booleanArray.GetValue(index),
            UInt64Array uint64Array => uint64Array.GetValue(index),
            UInt32Array uint32Array => uint32Array.GetValue(index),
            UInt16Array uint16Array => uint16Array.GetValue(index),
            UInt8Array uint8Array => uint8Array.GetValue(index),
            Int64Array int64Array => int64Array.GetValue(index),
            Int32Array int32Array => int32Array.GetValue(index),
            Int16Array int16Array => int16Array.GetValue(index),
            Int8Array int8Array => int8Array.GetValue(index),
            FloatArray floatArray => floatArray.GetValue(index),
            DoubleArray doubleArray => doubleArray.GetValue(index),
            StringArray stringArray => stringArray.IsNull(index) ? null : GetStringSafe(stringArray, index),
            TimestampArray timestampArray => timestampArray.GetDateTimeOffset(index),
            Time32Array time32Array => time32Array.GetValue(index),
            Time64Array time64Array => time64Array.GetValue(index),
            Date32Array date32Array => date32Array.GetDateTimeOffset(index),
            Date64Array date64Array => date64Array.GetDateTimeOffset(index),
            BinaryArray binaryArray => binaryArray.IsNull(index) ? null : binaryArray.GetBytes(index).ToArray(),
            ListArray listArray => listArray.GetValue(index),
            Decimal128Array decimal128Array => decimal128Array.GetValue(index),
            Decimal256Array decimal256Array => decimal256Array.GetValue(index),
            _ => throw new NotImplementedException(),
        };
    }
}
