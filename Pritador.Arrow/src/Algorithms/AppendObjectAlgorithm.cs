/*
 * Appends one boxed value to an Arrow array builder by switching on the builder's concrete type
 * and converting the value to that column's element type. A null value becomes a null slot for any
 * builder, before any type check. Most numeric columns go through System.Convert, so a mismatched
 * value throws there: for example, 300 into an Int8 builder raises OverflowException. Timestamp
 * and binary builders write a null slot for a value of the wrong kind. Other builder types, and a
 * Date32 builder given a non-DateTime value, throw NotImplementedException. The same builder is
 * returned so calls can be chained.
 */
using Apache.Arrow;
using System;
using System.Collections.Generic;

namespace Pritador.Arrow.Algorithms
{
    public static class AppendObjectAlgorithm
    {
        public static IArrowArrayBuilder Append(this IArrowArrayBuilder builder, object? value)
        {
            // Checked before the switch, so a null never reaches a converter or cast and works
            // even for builder types the switch does not handle.
            if (value is null)
            {
                builder.AppendNull();
                return builder;
            }
            switch (builder)
            {
                case StringArray.Builder stringArrayBuilder:
                    // The value is known to be non-null here, but ToString may still return null,
                    // which is stored as an empty string.
                    stringArrayBuilder.Append(value?.ToString() ?? string.Empty);
                    return builder;
                case TimestampArray.Builder timestampArrayBuilder:
                    // Accepts both DateTimeOffset and DateTime and writes a null slot for anything
                    // else, rather than throwing.
                    if (value is DateTimeOffset offset)
                        timestampArrayBuilder.Append(offset);
                    else if (value is DateTime time)
                        timestampArrayBuilder.Append(time);
                    else
                        builder.AppendNull();
                    return builder;
                // The guard means a Date32 builder given a non-DateTime value matches no case and
                // reaches the default throw.
                case Date32Array.Builder date32ArrayBuilder
                when value is DateTime timestamp:
                    date32ArrayBuilder.Append(timestamp);
                    return builder;
                case Date64Array.Builder date64ArrayBuilder:
                    // A direct unboxing cast, so a value that is not a DateTime throws
                    // InvalidCastException.
                    date64ArrayBuilder.Append((DateTime)value!);
                    return builder;
                case FloatArray.Builder floatArrayBuilder:
                    floatArrayBuilder.Append(Convert.ToSingle(value));
                    return builder;
                case DoubleArray.Builder doubleArrayBuilder:
                    doubleArrayBuilder.Append(Convert.ToDouble(value));
                    return builder;
                case Int8Array.Builder int8ArrayBuilder:
                    int8ArrayBuilder.Append(Convert.ToSByte(value));
                    return builder;
                case Int16Array.Builder int16ArrayBuilder:
                    int16ArrayBuilder.Append(Convert.ToInt16(value));
                    return builder;
                case Int32Array.Builder int32ArrayBuilder:
                    int32ArrayBuilder.Append(Convert.ToInt32(value));
                    return builder;
                case Int64Array.Builder int64ArrayBuilder:
                    int64ArrayBuilder.Append(Convert.ToInt64(value));
                    return builder;
                case UInt8Array.Builder uint8ArrayBuilder:
                    uint8ArrayBuilder.Append(Convert.ToByte(value));
                    return builder;
                case UInt16Array.Builder uint16ArrayBuilder:
                    uint16ArrayBuilder.Append(Convert.ToUInt16(value));
                    return builder;
                case UInt32Array.Builder uint32ArrayBuilder:
                    uint32ArrayBuilder.Append(Convert.ToUInt32(value));
                    return builder;
                case UInt64Array.Builder uint64ArrayBuilder:
                    uint64ArrayBuilder.Append(Convert.ToUInt64(value));
                    return builder;
                case BooleanArray.Builder booleanArrayBuilder:
                    booleanArrayBuilder.Append(Convert.ToBoolean(value));
                    return builder;
                case Decimal128Array.Builder decimal128ArrayBuilder:
                    // Both decimal widths take a System.Decimal, so values outside decimal's range
                    // or precision cannot arrive through this path.
                    decimal128ArrayBuilder.Append(Convert.ToDecimal(value));
                    return builder;
                case Decimal256Array.Builder decimal256ArrayBuilder:
                    decimal256ArrayBuilder.Append(Convert.ToDecimal(value));
                    return builder;
                case Time32Array.Builder time32ArrayBuilder:
                    // A TimeSpan is stored as whole milliseconds, with the fraction dropped by the
                    // int cast: 1.5 seconds becomes 1500. Other values are taken as an
                    // already-encoded integer.
                    if (value is TimeSpan timespan)
                        time32ArrayBuilder.Append((int)timespan.TotalMilliseconds);
                    else
                        time32ArrayBuilder.Append(Convert.ToInt32(value));
                    return builder;
                case Time64Array.Builder time64ArrayBuilder:
                    // A TimeSpan is stored as nanoseconds, so 1 millisecond becomes 1,000,000.
                    // Other values are converted as a raw integer.
                    if (value is TimeSpan timespan64)
                        time64ArrayBuilder.Append((long)timespan64.TotalNanoseconds);
                    else
                        time64ArrayBuilder.Append(Convert.ToInt64(value));
                    return builder;
                case BinaryArray.Builder binaryArrayBuilder:
                    // The checks go from most specific to most general: byte[] first, then
                    // ReadOnlyMemory<byte>, then any byte sequence. Anything else becomes a null
                    // slot.
                    if (value is byte[] data)
                        binaryArrayBuilder.Append(data.AsSpan());
                    else if (value is ReadOnlyMemory<byte> memory)
                        binaryArrayBuilder.Append(memory.Span);
                    else if (value is IEnumerable<byte> enumerable)
                        binaryArrayBuilder.Append(enumerable);
                    else
                        binaryArrayBuilder.AppendNull();
                    return builder;
                default:
                    // Reached for builder types that have no case above.
                    throw new NotImplementedException();
            }
        }
    }
}
