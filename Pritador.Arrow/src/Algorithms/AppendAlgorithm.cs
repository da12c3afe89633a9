/*
 * Copies one entry of an Arrow array into a builder, so a new array can be built entry by entry
 * from existing ones. AppendTo handles nulls first for every type, then switches on the runtime
 * array type and appends through the matching concrete builder. The caller must pass the builder
 * that matches the array. Only the listed scalar, string, binary, timestamp and date types are
 * supported.
 */
using System.Diagnostics.CodeAnalysis;
using Apache.Arrow;

namespace Pritador.Arrow.Algorithms;

public static class AppendAlgorithm
{
    /// <summary>
    /// Returns the array it was given so calls can be chained; only the caller-owned builder is
    /// changed.
    /// </summary>
    public static TArray AppendTo<TArray, TBuilder>(
        this TArray array,
        int index,
        TBuilder builder
    )
        where TArray : class, IArrowArray
        where TBuilder : class, IArrowArrayBuilder
    {
        // A null entry is appended as null before any type check, so even an array type the switch
        // rejects, such as a list, succeeds here.
        if (array.IsNull(index))
        {
            builder.AppendNull();
            return array;
        }

        switch (array)
        {
            case BooleanArray booleanArray:
                builder.Cast<BooleanArray.Builder>().Append(booleanArray.GetValue(index) ?? false);
                break;

            case UInt64Array uInt64Array:
            {
                // Fixed-width numeric cases index the Values span directly; for example, index 2
                // of a UInt64 array holding 10, 20, 30 appends 30.
                ReadOnlySpan<ulong> values = uInt64Array.Values;
                builder.Cast<UInt64Array.Builder>().Append(values[index]);
                break;
            }

            case UInt32Array uInt32Array:
            {
                ReadOnlySpan<uint> values = uInt32Array.Values;
                builder.Cast<UInt32Array.Builder>().Append(values[index]);
                break;
            }

            case UInt16Array uInt16Array:
            {
                ReadOnlySpan<ushort> values = uInt16Array.Values;
                builder.Cast<UInt16Array.Builder>().Append(values[index]);
                break;
            }

            case UInt8Array uInt8Array:
            {
                ReadOnlySpan<byte> values = uInt8Array.Values;
                builder.Cast<UInt8Array.Builder>().Append(values[index]);
                break;
            }

            case Int64Array int64Array:
            {
                ReadOnlySpan<long> values = int64Array.Values;
                builder.Cast<Int64Array.Builder>().Append(values[index]);
                break;
            }

            case Int32Array int32Array:
            {
                ReadOnlySpan<int> values = int32Array.Values;
                builder.Cast<Int32Array.Builder>().Append(values[index]);
                break;
            }

            case Int16Array int16Array:
            {
                ReadOnlySpan<short> values = int16Array.Values;
                builder.Cast<Int16Array.Builder>().Append(values[index]);
                break;
            }

            case Int8Array int8Array:
            {
                ReadOnlySpan<sbyte> values = int8Array.Values;
                builder.Cast<Int8Array.Builder>().Append(values[index]);
                break;
            }

            case FloatArray floatArray:
            {
                ReadOnlySpan<float> values = floatArray.Values;
                builder.Cast<FloatArray.Builder>().Append(values[index]);
                break;
            }

            case DoubleArray doubleArray:
            {
                ReadOnlySpan<double> values = doubleArray.Values;
                builder.Cast<DoubleArray.Builder>().Append(values[index]);
                break;
            }

            // Entries that reach this point are non-null, so the empty-string fallback only covers
            // GetString itself returning null. The date fallbacks below do the same with
            // DateTime's default.
            case StringArray stringArray:
                builder
                    .Cast<StringArray.Builder>()
                    .Append(stringArray.GetString(index) ?? string.Empty);
                break;

            // This case must stay after StringArray, which derives from BinaryArray; in the other
            // order the string case would be unreachable and the switch would not compile.
            case BinaryArray binaryArray:
                builder.Cast<BinaryArray.Builder>().Append(binaryArray.GetBytes(index));
                break;

            case TimestampArray timestampArray:
                builder.Cast<TimestampArray.Builder>().Append(timestampArray.GetTimestampUnchecked(index));
                break;

            case Date32Array date32Array:
            {
                DateTime? value = date32Array.GetDateTime(index);
                builder.Cast<Date32Array.Builder>().Append(value ?? default);
                break;
            }

            case Date64Array date64Array:
            {
                DateTime? value = date64Array.GetDateTime(index);
                builder.Cast<Date64Array.Builder>().Append(value ?? default);
                break;
            }

            // Any other non-null array type throws NotSupportedException.
            default:
                throw new NotSupportedException();
        }

        return array;
    }
}
