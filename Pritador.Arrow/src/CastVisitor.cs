/*
 * Casts one Apache Arrow column to a requested ArrowTypeId and appends it to a RecordBatch.Builder
 * under a given name, optionally filling null cells with a default given as a string.
 * CastAndAppend stores the name, builder, target type and default in fields, then either appends
 * the source array unchanged or calls Accept so the Visit overload for the array's concrete type
 * runs. Each Visit switches on the stored target type and passes a converter lambda, a new output
 * builder and the default parsed to the target type into one of two BuildArray loops. Every step
 * reads fields set by CastAndAppend, so it must run first, and calls on one instance must not
 * overlap.
 */
using System;
using System.Globalization;
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow.Algorithms;

namespace Pritador.Arrow
{
    /// <summary>
    /// Typed visitor for thirteen array types: Boolean, the eight integer widths, Float, Double,
    /// String and Timestamp. Each Visit method reads the per-call state left by CastAndAppend, so
    /// an instance carries state between calls and serves one column at a time.
    /// </summary>
    public class CastVisitor : IArrowArrayVisitor<BooleanArray>,
        IArrowArrayVisitor<UInt8Array>,
        IArrowArrayVisitor<UInt16Array>,
        IArrowArrayVisitor<UInt32Array>,
        IArrowArrayVisitor<UInt64Array>,
        IArrowArrayVisitor<Int8Array>,
        IArrowArrayVisitor<Int16Array>,
        IArrowArrayVisitor<Int32Array>,
        IArrowArrayVisitor<Int64Array>,
        IArrowArrayVisitor<FloatArray>,
        IArrowArrayVisitor<DoubleArray>,
        IArrowArrayVisitor<StringArray>,
        IArrowArrayVisitor<TimestampArray>
    {
        /// <summary>
        /// Target type of the current call, set by CastAndAppend and read by every Visit switch to
        /// choose the output builder and converter.
        /// </summary>
        private ArrowTypeId _castToType;
        /// <summary>
        /// Builder that receives the finished column; BuildArray and the pass-through paths append
        /// to it under _columnName.
        /// </summary>
        private RecordBatch.Builder _rbBuilder;
        /// <summary>
        /// Field name used for the appended column, taken unchanged from the caller.
        /// </summary>
        private string _columnName;
        /// <summary>
        /// Raw default text for null cells. Numeric and boolean targets read it through the
        /// Default* properties below; string targets use it as it stands.
        /// </summary>
        private string DefaultValue { get; set; }
        /// <summary>
        /// Matches the shape of the BCL TryParse(string, out T) methods so they can be passed as
        /// method groups, for example int.TryParse.
        /// </summary>
        private delegate bool TryParse<T>(string value, out T result);
        /// <summary>
        /// Parses DefaultValue with the given TryParse and returns null when there is no default or
        /// it fails to parse, so BuildArray then keeps null cells null. For example, a default of
        /// "42" gives 42 for Int32, while the same text gives null for Boolean because
        /// bool.TryParse rejects "42".
        /// </summary>
        private T? TryParseDefault<T>(TryParse<T> parse) where T : struct
        {
            T parsed;
            // The TryParse overloads taking only a string use the current culture, unlike string
            // output in this class, which uses the invariant culture.
            if (!string.IsNullOrEmpty(DefaultValue) && parse(DefaultValue!, out parsed))
                return parsed;

            // A failed parse is not reported: the cast still runs, and null cells simply stay
            // null.
            return null;
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "False" in any letter case, so "true" gives true and "1"
        /// gives null.
        /// </summary>
        private bool? DefaultBool => TryParseDefault<bool>(bool.TryParse); 
        /// <summary>
        /// Out-of-range text fails the parse rather than wrapping: "300" gives null here but 300
        /// for DefaultInt16 and wider types.
        /// </summary>
        private byte? DefaultUInt8 => TryParseDefault<byte>(byte.TryParse);
        private ushort? DefaultUInt16 => TryParseDefault<ushort>(ushort.TryParse);
        private uint? DefaultUInt32 => TryParseDefault<uint>(uint.TryParse);
        private ulong? DefaultUInt64 => TryParseDefault<ulong>(ulong.TryParse);
        /// <summary>
        /// Signed and unsigned defaults differ on negatives: "-1" parses as -1 here but yields null
        /// for DefaultUInt8 through DefaultUInt64.
        /// </summary>
        private sbyte? DefaultInt8 => TryParseDefault<sbyte>(sbyte.TryParse);
        private short? DefaultInt16 => TryParseDefault<short>(short.TryParse);
        private int? DefaultInt32 => TryParseDefault<int>(int.TryParse);
        private long? DefaultInt64 => TryParseDefault<long>(long.TryParse);
        /// <summary>
        /// Float and double defaults follow the current culture's decimal separator, so the same
        /// text can parse differently on machines with different culture settings.
        /// </summary>
        private float? DefaultFloat => TryParseDefault<float>(float.TryParse);
        private double? DefaultDouble => TryParseDefault<double>(double.TryParse);

        /// <summary>
        /// Entry point for one column. It records the call's settings in fields and either appends
        /// the source as it is or dispatches to the Visit overload for the array's concrete type. A
        /// target that the source type cannot convert to raises InvalidCastException from that
        /// Visit.
        /// </summary>
        public void CastAndAppend(string columnName, RecordBatch.Builder builder, IArrowArray array, ArrowTypeId castToType, string defaultValue = null)
        {
            // These four assignments must come before Accept, since every Visit method and
            // BuildArray read them instead of taking parameters.
            DefaultValue = defaultValue;
            _castToType = castToType;
            _columnName = columnName;
            _rbBuilder = builder;
            // Any null cell makes the source a candidate for default filling; the count is read
            // once here and again in BuildArray for the nullable flag.
            bool hasNull = array.NullCount > 0;
            // An empty or null default counts as no default, so a same-type column is then never
            // rebuilt.
            bool useDefault = !string.IsNullOrEmpty(DefaultValue);
            // Pass-through only when the type already matches and no filling is needed. Example:
            // an Int32 column cast to Int32 with no default, or with no nulls, is appended
            // directly; the same column with nulls and default "0" goes on to Visit(Int32Array) so
            // the nulls become 0.
            if (array.Data.DataType.TypeId == castToType && !(hasNull && useDefault))
            {
                // The second argument marks the field as nullable, which here is true exactly when
                // the source holds nulls.
                _rbBuilder.Append(_columnName, hasNull, array);
                return;
            }

            // Accept calls the Visit overload matching the array's runtime type, so all conversion
            // logic for that source type lives in one Visit method.
            array.Accept(this);
        }

        /// <summary>
        /// Cell loop for value-type targets. Null cells get the parsed default when one exists and
        /// stay null otherwise; other cells go through getValue. Example: Int32 [5, null, 7] to
        /// Int64 with default "0" gives [5, 0, 7], and without a default gives [5, null, 7].
        /// </summary>
        private void BuildArray<T, TArray, TArrayOut, TBuilder>(TArray array, IArrowArrayBuilder<T, TArrayOut, TBuilder> arrayBuilder,
            Func<TArray, int, T?> getValue, T? defaultValue)
            where T : struct
            where TArray : IArrowArray
            where TArrayOut : IArrowArray
            where TBuilder : IArrowArrayBuilder<TArrayOut>
        {
            // Walks every index of the source, so the output always has the same length as the
            // input.
            for (int i = 0; i < array.Length; i++)
            {
                // getValue is called only for non-null cells here, so converters may assume the
                // source value exists.
                if (array.IsNull(i))
                {
                    // defaultValue is null when no default was given or when the text failed to
                    // parse for this target type.
                    if (defaultValue.HasValue)
                    {
                        arrayBuilder.Append(defaultValue.Value);
                    }
                    else
                    {
                        // Keeps the null in place so the output stays aligned with the source row
                        // by row.
                        arrayBuilder.AppendNull();
                    }
                }
                else
                {
                    // The non-null check above guarantees getValue returns a value here; an
                    // exception from the converter, such as a FormatException or OverflowException
                    // raised by Convert, leaves the column unappended.
                    arrayBuilder.Append(getValue(array, i)!.Value);
                }
            }

            // The nullable flag comes from the source array's NullCount, so it is true whenever
            // the input had nulls, even when a default filled each of them.
            _rbBuilder.Append(_columnName, array.NullCount > 0, arrayBuilder);
        }

        /// <summary>
        /// Loop for string targets, where T is a reference type and null cannot be expressed
        /// through T? as in the overload above. defaultValue here is the raw DefaultValue text,
        /// with no parsing.
        /// </summary>
        private void BuildArray<T, TArray, TArrayOut, TBuilder>(TArray array, IArrowArrayBuilder<TArrayOut> arrayBuilder,
            Action<IArrowArrayBuilder<TArrayOut>, T> append,
            Func<TArray, int, T> getValue, T defaultValue)
            where TArray : IArrowArray
            where TArrayOut : IArrowArray
        {
            for (int i = 0; i < array.Length; i++)
            {
                // With a default present, getValue also runs for null cells, so each string
                // converter must yield null for a null cell instead of throwing; the GetValue
                // lambdas do this through ?., and the Timestamp one checks IsNull itself.
                if (!array.IsNull(i) || defaultValue is not null)
                {
                    // x is null for a null cell and can also be null whenever the converter itself
                    // produces no text.
                    var x = getValue(array, i);
                    // The ?? lets a null cell fall back to the default. Example: Int32 [5, null]
                    // to String with default "n/a" appends "5" then "n/a".
                    AppendObjectAlgorithm.Append(arrayBuilder, x ?? defaultValue);
                }
                else
                {
                    // Reached only for a null cell when no default string was given.
                    arrayBuilder.AppendNull();
                }
            }

            // Same nullable rule as the value-type overload: it reflects the source's nulls, not
            // whether the output has any.
            _rbBuilder.Append(_columnName, array.NullCount > 0, arrayBuilder);
        }
        
        /// <summary>
        /// Boolean source. Numeric targets receive 1 for true and 0 for false through Convert; any
        /// other target type throws.
        /// </summary>
        public void Visit(BooleanArray array)
        {
            // Only the target types listed in this switch are supported; the default branch turns
            // every other ArrowTypeId into InvalidCastException.
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    // From CastAndAppend this case runs only when the column has nulls and a
                    // non-empty default, so its job is to fill nulls; a default that bool.TryParse
                    // rejects leaves them null.
                    BuildArray<bool, BooleanArray, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => x.GetValue(i), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Convert.ToByte maps true to 1 and false to 0; the same mapping holds for
                    // every numeric case below.
                    BuildArray<byte, BooleanArray, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => Convert.ToByte(x.GetValue(i)), DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, BooleanArray, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => Convert.ToUInt16(x.GetValue(i)), DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, BooleanArray, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => Convert.ToUInt32(x.GetValue(i)), DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, BooleanArray, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => Convert.ToUInt64(x.GetValue(i)), DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, BooleanArray, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => Convert.ToSByte(x.GetValue(i)), DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, BooleanArray, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => Convert.ToInt16(x.GetValue(i)), DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    BuildArray<int, BooleanArray, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => Convert.ToInt32(x.GetValue(i)), DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, BooleanArray, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => Convert.ToInt64(x.GetValue(i)), DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    // Convert.ToSingle gives 1.0 or 0.0, so a Boolean column becomes a float
                    // column of ones and zeros.
                    BuildArray<float, BooleanArray, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => Convert.ToSingle(x.GetValue(i)), DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, BooleanArray, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => Convert.ToDouble(x.GetValue(i)), DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    // bool.ToString yields "True" or "False" with a leading capital, whatever the
                    // culture.
                    BuildArray<string, BooleanArray, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    // Reached for target types with no case above, such as Timestamp; no column is
                    // appended when it throws.
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// UInt8 source. Conversions to wider types are exact; narrower or signed targets use C#
        /// casts, which in the default unchecked context keep the low bits instead of throwing.
        /// </summary>
        public void Visit(UInt8Array array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    // Convert.ToBoolean treats any nonzero value as true: 0 gives false, 2 gives
                    // true.
                    BuildArray<bool, UInt8Array, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Same-type case: from CastAndAppend it runs only when nulls must be filled
                    // with the default.
                    BuildArray<byte, UInt8Array, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => x.GetValue(i), DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    // Widening cast; the ! only quiets the nullable warning, and the cast unwraps
                    // the nullable, which works because only non-null cells reach this lambda.
                    BuildArray<ushort, UInt8Array, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => (ushort)x.GetValue(i)!, DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, UInt8Array, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => (uint)x.GetValue(i)!, DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, UInt8Array, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => (ulong)x.GetValue(i)!, DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    // A byte above 127 wraps when cast to sbyte: 200 becomes -56.
                    BuildArray<sbyte, UInt8Array, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => (sbyte)x.GetValue(i)!, DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, UInt8Array, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => (short)x.GetValue(i)!, DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    BuildArray<int, UInt8Array, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => (int)x.GetValue(i)!, DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, UInt8Array, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => (long)x.GetValue(i)!, DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    BuildArray<float, UInt8Array, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, UInt8Array, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    // Numbers are written with the invariant culture, so the output is the same on
                    // every machine; null cells with a default become that text.
                    BuildArray<string, UInt8Array, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// UInt16 source. Same rules as UInt8: narrowing casts keep the low bits and string output
        /// uses the invariant culture.
        /// </summary>
        public void Visit(UInt16Array array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    BuildArray<bool, UInt16Array, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Narrowing keeps the low 8 bits: 300 becomes 44 (300 minus 256).
                    BuildArray<byte, UInt16Array, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => (byte)x.GetValue(i)!, DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, UInt16Array, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => x.GetValue(i), DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, UInt16Array, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => (uint)x.GetValue(i)!, DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    // This case goes through Convert.ToUInt64 rather than a cast; since every
                    // ushort fits in a ulong, the result matches a cast.
                    BuildArray<ulong, UInt16Array, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => Convert.ToUInt64(x.GetValue(i)), DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    // Values above 127 wrap: 300 keeps its low byte 44, while 200 becomes -56.
                    BuildArray<sbyte, UInt16Array, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => (sbyte)x.GetValue(i)!, DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    // Values above 32767 wrap into negatives: 40000 becomes -25536.
                    BuildArray<short, UInt16Array, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => (short)x.GetValue(i)!, DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    BuildArray<int, UInt16Array, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => (int)x.GetValue(i)!, DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, UInt16Array, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => (long)x.GetValue(i)!, DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    BuildArray<float, UInt16Array, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, UInt16Array, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    BuildArray<string, UInt16Array, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// UInt32 source. Only UInt64, Int64, Double and String hold every value exactly; other
        /// numeric targets wrap or round.
        /// </summary>
        public void Visit(UInt32Array array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    BuildArray<bool, UInt32Array, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Keeps the low byte: 256 becomes 0 and 257 becomes 1.
                    BuildArray<byte, UInt32Array, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => (byte)x.GetValue(i)!, DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, UInt32Array, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => (ushort)x.GetValue(i)!, DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, UInt32Array, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => x.GetValue(i), DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, UInt32Array, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => (ulong)x.GetValue(i)!, DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, UInt32Array, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => (sbyte)x.GetValue(i)!, DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, UInt32Array, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => (short)x.GetValue(i)!, DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    // Values above int.MaxValue wrap: 4294967295 becomes -1.
                    BuildArray<int, UInt32Array, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => (int)x.GetValue(i)!, DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, UInt32Array, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => (long)x.GetValue(i)!, DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    // Float holds integers exactly only up to 16777216, so larger values round to
                    // the nearest representable float.
                    BuildArray<float, UInt32Array, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, UInt32Array, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    BuildArray<string, UInt32Array, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// UInt64 source. Every narrower integer target wraps by keeping low bits, and Float or
        /// Double round large values.
        /// </summary>
        public void Visit(UInt64Array array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    BuildArray<bool, UInt64Array, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    BuildArray<byte, UInt64Array, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => (byte)x.GetValue(i)!, DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, UInt64Array, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => (ushort)x.GetValue(i)!, DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, UInt64Array, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => (uint)x.GetValue(i)!, DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, UInt64Array, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => x.GetValue(i), DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, UInt64Array, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => (sbyte)x.GetValue(i)!, DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, UInt64Array, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => (short)x.GetValue(i)!, DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    BuildArray<int, UInt64Array, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => (int)x.GetValue(i)!, DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    // Values above long.MaxValue wrap: 18446744073709551615 becomes -1.
                    BuildArray<long, UInt64Array, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => (long)x.GetValue(i)!, DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    // Large values round: ulong.MaxValue becomes about 1.8446744E19.
                    BuildArray<float, UInt64Array, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, UInt64Array, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    BuildArray<string, UInt64Array, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Int8 source. Casting a negative value to an unsigned type sign-extends and then
        /// reinterprets the bits instead of throwing.
        /// </summary>
        public void Visit(Int8Array array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    BuildArray<bool, Int8Array, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Negative values wrap: -1 becomes 255 and -128 becomes 128.
                    BuildArray<byte, Int8Array, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => (byte)x.GetValue(i)!, DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    // -1 is sign-extended before reinterpretation, so it becomes 65535 rather than
                    // 255.
                    BuildArray<ushort, Int8Array, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => (ushort)x.GetValue(i)!, DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, Int8Array, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => (uint)x.GetValue(i)!, DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, Int8Array, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => (ulong)x.GetValue(i)!, DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    // Same-type case, reached from CastAndAppend only for default filling of null
                    // cells.
                    BuildArray<sbyte, Int8Array, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => x.GetValue(i), DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, Int8Array, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => (short)x.GetValue(i)!, DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    BuildArray<int, Int8Array, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => (int)x.GetValue(i)!, DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, Int8Array, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => (long)x.GetValue(i)!, DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    BuildArray<float, Int8Array, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, Int8Array, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    BuildArray<string, Int8Array, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Int16 source. Narrowing or sign-changing targets use unchecked casts, so out-of-range
        /// values wrap instead of raising errors.
        /// </summary>
        public void Visit(Int16Array array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    BuildArray<bool, Int16Array, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Keeps the low byte: -2 becomes 254 and 258 becomes 2.
                    BuildArray<byte, Int16Array, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => (byte)x.GetValue(i)!, DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, Int16Array, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => (ushort)x.GetValue(i)!, DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, Int16Array, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => (uint)x.GetValue(i)!, DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, Int16Array, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => (ulong)x.GetValue(i)!, DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, Int16Array, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => (sbyte)x.GetValue(i)!, DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    // Same-type case, reached from CastAndAppend only when nulls must take the
                    // default.
                    BuildArray<short, Int16Array, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => x.GetValue(i), DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    BuildArray<int, Int16Array, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => (int)x.GetValue(i)!, DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, Int16Array, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => (long)x.GetValue(i)!, DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    BuildArray<float, Int16Array, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, Int16Array, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    BuildArray<string, Int16Array, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Int32 source. Widening to Int64 and Double is exact; narrower targets wrap and Float may
        /// round.
        /// </summary>
        public void Visit(Int32Array array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    BuildArray<bool, Int32Array, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Keeps the low byte: 300 becomes 44 and -1 becomes 255.
                    BuildArray<byte, Int32Array, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => (byte)x.GetValue(i)!, DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, Int32Array, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => (ushort)x.GetValue(i)!, DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    // Negative values reinterpret as large unsigned ones: -1 becomes 4294967295.
                    BuildArray<uint, Int32Array, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => (uint)x.GetValue(i)!, DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, Int32Array, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => (ulong)x.GetValue(i)!, DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, Int32Array, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => (sbyte)x.GetValue(i)!, DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, Int32Array, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => (short)x.GetValue(i)!, DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    BuildArray<int, Int32Array, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => x.GetValue(i), DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, Int32Array, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => (long)x.GetValue(i)!, DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    // Float has a 24-bit significand, so 16777217 rounds to 16777216.
                    BuildArray<float, Int32Array, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, Int32Array, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    BuildArray<string, Int32Array, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Int64 source. Only Int64 itself and String keep every value exactly; Double rounds
        /// beyond 2^53 and narrower integers wrap.
        /// </summary>
        public void Visit(Int64Array array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    BuildArray<bool, Int64Array, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    BuildArray<byte, Int64Array, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => (byte)x.GetValue(i)!, DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, Int64Array, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => (ushort)x.GetValue(i)!, DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, Int64Array, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => (uint)x.GetValue(i)!, DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, Int64Array, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => (ulong)x.GetValue(i)!, DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, Int64Array, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => (sbyte)x.GetValue(i)!, DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, Int64Array, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => (short)x.GetValue(i)!, DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    // Keeps the low 32 bits: 4294967297 becomes 1.
                    BuildArray<int, Int64Array, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => (int)x.GetValue(i)!, DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, Int64Array, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => x.GetValue(i), DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    BuildArray<float, Int64Array, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    // Double holds integers exactly only up to 2^53, so 9007199254740993 becomes
                    // 9007199254740992.
                    BuildArray<double, Int64Array, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    BuildArray<string, Int64Array, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Float source. Casts to integer types drop the fractional part, rounding toward zero.
        /// </summary>
        public void Visit(FloatArray array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    // Any value other than zero is true, so 0.5 gives true and 0.0 gives false.
                    BuildArray<bool, FloatArray, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Truncates toward zero: 255.9 becomes 255 and 3.7 becomes 3.
                    BuildArray<byte, FloatArray, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => (byte)x.GetValue(i)!, DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, FloatArray, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => (ushort)x.GetValue(i)!, DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, FloatArray, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => (uint)x.GetValue(i)!, DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, FloatArray, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => (ulong)x.GetValue(i)!, DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, FloatArray, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => (sbyte)x.GetValue(i)!, DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, FloatArray, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => (short)x.GetValue(i)!, DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    // Truncation works the same for negatives: -2.9 becomes -2, not -3.
                    BuildArray<int, FloatArray, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => (int)x.GetValue(i)!, DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, FloatArray, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => (long)x.GetValue(i)!, DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    // Identity cast, reached from CastAndAppend only when null cells must take the
                    // default.
                    BuildArray<float, FloatArray, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    // Widening is exact, so the float's own rounding shows: 0.1f becomes about
                    // 0.10000000149.
                    BuildArray<double, FloatArray, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    // The invariant culture always writes "." as the decimal separator, for
                    // example "1.5".
                    BuildArray<string, FloatArray, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Double source. Integer targets truncate toward zero and Float rounds to the nearest
        /// representable value.
        /// </summary>
        public void Visit(DoubleArray array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    // Zero gives false and any other value gives true, matching the Float case.
                    BuildArray<bool, DoubleArray, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    BuildArray<byte, DoubleArray, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => (byte)x.GetValue(i)!, DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, DoubleArray, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => (ushort)x.GetValue(i)!, DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, DoubleArray, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => (uint)x.GetValue(i)!, DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, DoubleArray, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => (ulong)x.GetValue(i)!, DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, DoubleArray, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => (sbyte)x.GetValue(i)!, DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, DoubleArray, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => (short)x.GetValue(i)!, DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    // Truncation toward zero: 7.99 becomes 7 and -7.99 becomes -7.
                    BuildArray<int, DoubleArray, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => (int)x.GetValue(i)!, DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, DoubleArray, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => (long)x.GetValue(i)!, DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    // Narrowing rounds to the nearest float, and values beyond float's range
                    // become infinity: 1e39 becomes +Infinity.
                    BuildArray<float, DoubleArray, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => (float)x.GetValue(i)!, DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    // Identity cast, reached from CastAndAppend only when nulls must take the
                    // default.
                    BuildArray<double, DoubleArray, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => (double)x.GetValue(i)!, DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    BuildArray<string, DoubleArray, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetValue(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// String source. Each numeric or boolean target parses the text with Convert, which throws
        /// on text it cannot read, so one bad cell aborts the whole column.
        /// </summary>
        public void Visit(StringArray array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    // Convert.ToBoolean accepts "True" or "False" in any letter case; "1" or "yes"
                    // raise FormatException.
                    BuildArray<bool, StringArray, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Parsing checks range: "255" gives 255, while "256" and "-1" raise
                    // OverflowException instead of wrapping as the numeric casts do.
                    BuildArray<byte, StringArray, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), (x, i) => Convert.ToByte(x.GetValue(i)), DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, StringArray, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), (x, i) => Convert.ToUInt16(x.GetValue(i)), DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, StringArray, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), (x, i) => Convert.ToUInt32(x.GetValue(i)), DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, StringArray, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), (x, i) => Convert.ToUInt64(x.GetValue(i)), DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, StringArray, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), (x, i) => Convert.ToSByte(x.GetValue(i)), DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, StringArray, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), (x, i) => Convert.ToInt16(x.GetValue(i)), DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    // Whole numbers only: "42" gives 42, "4.2" raises FormatException and
                    // "3000000000" raises OverflowException.
                    BuildArray<int, StringArray, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), (x, i) => Convert.ToInt32(x.GetValue(i)), DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    BuildArray<long, StringArray, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), (x, i) => Convert.ToInt64(x.GetValue(i)), DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    // Convert.ToSingle parses with the current culture, so the decimal separator
                    // it expects depends on the machine, unlike the invariant-culture output when
                    // numbers become strings.
                    BuildArray<float, StringArray, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), (x, i) => Convert.ToSingle(x.GetValue(i)), DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, StringArray, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), (x, i) => Convert.ToDouble(x.GetValue(i)), DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    // Same-type case, reached from CastAndAppend only when the column has nulls
                    // and a default; existing strings pass through and null cells receive the
                    // default text.
                    BuildArray<string, StringArray, StringArray, StringArray.Builder>(array, new StringArray.Builder(), (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.GetStringSafe(i)?.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                default:
                    throw new InvalidCastException();
            }
        }
        
        /// <summary>
        /// Timestamp source. Numeric targets receive the raw stored integer of each cell in the
        /// column's own time unit, and Convert throws OverflowException when it does not fit
        /// instead of wrapping.
        /// </summary>
        public void Visit(TimestampArray array)
        {
            switch (_castToType)
            {
                case ArrowTypeId.Boolean:
                    // Any nonzero stored value gives true; only a cell storing exactly 0 gives
                    // false.
                    BuildArray<bool, TimestampArray, BooleanArray, BooleanArray.Builder>(array, new BooleanArray.Builder(), 
                        (x, i) => Convert.ToBoolean(x.GetValue(i)), DefaultBool);
                    break;
                
                case ArrowTypeId.UInt8:
                    // Stored timestamps usually exceed 255, so most cells raise OverflowException
                    // here unless they hold small raw values.
                    BuildArray<byte, TimestampArray, UInt8Array, UInt8Array.Builder>(array, new UInt8Array.Builder(), 
                        (x, i) => Convert.ToByte(x.GetValue(i)), DefaultUInt8);
                    break;
                
                case ArrowTypeId.UInt16:
                    BuildArray<ushort, TimestampArray, UInt16Array, UInt16Array.Builder>(array, new UInt16Array.Builder(), 
                        (x, i) => Convert.ToUInt16(x.GetValue(i)), DefaultUInt16);
                    break;
                
                case ArrowTypeId.UInt32:
                    BuildArray<uint, TimestampArray, UInt32Array, UInt32Array.Builder>(array, new UInt32Array.Builder(), 
                        (x, i) => Convert.ToUInt32(x.GetValue(i)), DefaultUInt32);
                    break;
                
                case ArrowTypeId.UInt64:
                    BuildArray<ulong, TimestampArray, UInt64Array, UInt64Array.Builder>(array, new UInt64Array.Builder(), 
                        (x, i) => Convert.ToUInt64(x.GetValue(i)), DefaultUInt64);
                    break;
                
                case ArrowTypeId.Int8:
                    BuildArray<sbyte, TimestampArray, Int8Array, Int8Array.Builder>(array, new Int8Array.Builder(), 
                        (x, i) => Convert.ToSByte(x.GetValue(i)), DefaultInt8);
                    break;
                
                case ArrowTypeId.Int16:
                    BuildArray<short, TimestampArray, Int16Array, Int16Array.Builder>(array, new Int16Array.Builder(), 
                        (x, i) => Convert.ToInt16(x.GetValue(i)), DefaultInt16);
                    break;
                
                case ArrowTypeId.Int32:
                    BuildArray<int, TimestampArray, Int32Array, Int32Array.Builder>(array, new Int32Array.Builder(), 
                        (x, i) => Convert.ToInt32(x.GetValue(i)), DefaultInt32);
                    break;
                
                case ArrowTypeId.Int64:
                    // Gives the raw stored integer unchanged, so a timestamp column becomes a
                    // plain Int64 column with the same numbers.
                    BuildArray<long, TimestampArray, Int64Array, Int64Array.Builder>(array, new Int64Array.Builder(), 
                        (x, i) => Convert.ToInt64(x.GetValue(i)), DefaultInt64);
                    break;
                
                case ArrowTypeId.Float:
                    BuildArray<float, TimestampArray, FloatArray, FloatArray.Builder>(array, new FloatArray.Builder(), 
                        (x, i) => Convert.ToSingle(x.GetValue(i)), DefaultFloat);
                    break;
                
                case ArrowTypeId.Double:
                    BuildArray<double, TimestampArray, DoubleArray, DoubleArray.Builder>(array, new DoubleArray.Builder(), 
                        (x, i) => Convert.ToDouble(x.GetValue(i)), DefaultDouble);
                    break;
                
                case ArrowTypeId.String:
                    // GetDateTimeOffset converts the stored value to a DateTimeOffset, written in
                    // the invariant culture's general format with its offset. The explicit IsNull
                    // check matters because the string loop calls this lambda on null cells
                    // whenever a default exists.
                    BuildArray<string, TimestampArray, StringArray, StringArray.Builder>(array, new StringArray.Builder(), 
                        (b, v) => AppendObjectAlgorithm.Append(b, v), (x, i) => x.IsNull(i) ? null : x.GetDateTimeOffset(i)!.Value.ToString(CultureInfo.InvariantCulture), DefaultValue);
                    break;

                // From CastAndAppend this case is reached only when the column has nulls and a
                // non-empty default, since otherwise the column was already appended directly; the
                // default is not applied here.
                case ArrowTypeId.Timestamp:
                    // Timestamp-to-timestamp keeps the column as it is, including its null cells.
                    _rbBuilder.Append(_columnName, array.NullCount > 0, array);
                    break;

                // Among the targets of every Visit, only the Timestamp source accepts Timestamp;
                // other sources asked for Timestamp end in a branch like this one.
                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Fallback of the untyped visitor interface: arrays whose type has no typed Visit above,
        /// such as date or list arrays, arrive here and throw instead of being cast.
        /// </summary>
        public void Visit(IArrowArray array)
        {
            throw new NotImplementedException();
        }
    }
    
}
