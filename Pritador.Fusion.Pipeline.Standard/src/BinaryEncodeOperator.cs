/*
 * Turns each incoming Arrow record batch into a one-row batch whose single binary column holds the
 * configured columns serialized back to back, in configuration order. InitializeAsync reads the
 * options once and fixes the output column name. ExecuteAsync then looks up each configured
 * column, checks its Arrow type, and passes it to EncodeArrowArray, which writes into one shared
 * MemoryStream. EncodeArrowArray resolves byte order and length encoding for each column and
 * dispatches on the concrete array type, recursing into list rows, while its local helpers write
 * length prefixes, fixed-width numbers, padded or prefixed strings and zero terminators. Any
 * failure emits a one-row ErrorMessage batch on the Error selector instead of the encoded batch.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Standard.Encode;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Encodes the arrow array data into a binary format.
/// </summary>
public class BinaryEncodeOperator : BasePipelineOperator
{
    /// <summary>
    /// Used as the output column name when Options.Column is null.
    /// </summary>
    private const string DefaultColumnName = "Data";

    /// <summary>
    /// Writes one value into a buffer that EncodeValue sizes to exactly the byte size of T; the
    /// BinaryPrimitives writers fit this shape directly.
    /// </summary>
    private delegate void EncodeFunction<in T>(Span<byte> buffer, T value);

    /// <summary>
    /// Set by InitializeAsync; ExecuteAsync and EncodeArrowArray dereference it without null
    /// checks, so InitializeAsync must run first.
    /// </summary>
    private Options Config { get; set; }

    /// <summary>
    /// Operator-level settings; the Default values are the fallbacks used wherever a ColumnEncoding
    /// leaves a field null.
    /// </summary>
    public class Options
    {
        /// <summary>
        /// The list of columns to encode into the binary format.
        /// </summary>
        [Obsolete("Replaced by ColumnConfig. Remains for backwards compatibility.")]
        public List<string>? Columns { get; set; }

        /// <summary>
        /// Column configurations describing how each column should be encoded.
        /// </summary>
        public List<Column>? ColumnOptions { get; set; }

        /// <summary>
        /// The name of the binary data column.
        /// </summary>
        public string? Column { get; set; }

        /// <summary>
        /// The default text encoding for string columns. If not specified, UTF-8 is used.
        /// </summary>
        public string? DefaultTextEncoding { get; set; }

        /// <summary>
        /// Default byte order for numeric encoding. Individual entries can override this value.
        /// </summary>
        public ByteOrder? DefaultByteOrder { get; set; }

        /// <summary>
        /// Default length encoding for variable-length values.
        /// </summary>
        public LengthEncoding? DefaultLengthEncoding { get; set; }
    }

    /// <summary>
    /// Settings for one nesting level; null fields fall back to Options defaults. Under fixed
    /// length encoding, Length is both the exact element count the array must have and, for strings
    /// and binary, the default byte width of each element.
    /// </summary>
    public class ColumnEncoding
    {
        /// <summary>
        /// Optional override for byte order.
        /// </summary>
        public ByteOrder? ByteOrder { get; set; }

        /// <summary>
        /// Optional override for variable-length encoding scheme.
        /// </summary>
        public LengthEncoding? LengthEncoding { get; set; }

        /// <summary>
        /// Optional length override for the target.
        /// </summary>
        public int? Length { get; set; }
    }

    /// <summary>
    /// Describes one column to encode; columns are written in list order, so this order defines the
    /// layout of the output bytes.
    /// </summary>
    public class Column
    {
        /// <summary>
        /// The name of the column.
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// The expected Arrow data type of the column.
        /// </summary>
        public ArrowTypeId? DataType { get; set; }

        /// <summary>
        /// Encoding details for the column when arrays are stored as scalars.
        /// </summary>
        public ColumnEncoding? Encoding { get; set; }

        /// <summary>
        /// Optional encoding details for list arrays.
        /// </summary>
        public ColumnEncoding? ListEncoding { get; set; }

        /// <summary>
        /// Optional encoding details for list elements when different from the list wrapper.
        /// </summary>
        public ColumnEncoding? ElementEncoding { get; set; }

        /// <summary>
        /// Text encoding to use for string or binary payloads. Defaults to the operator-level setting when omitted.
        /// </summary>
        public string? TextEncoding { get; set; }
    }

    /// <summary>
    /// A selector for mapping to downstream operators.
    /// </summary>
    public enum Selector
    {
        /// <summary>
        /// Receives the one-row batch holding the encoded bytes.
        /// </summary>
        Success,
        /// <summary>
        /// Receives the one-row ErrorMessage batch built by CreateError.
        /// </summary>
        Error
    }

    private Encoding TextEncoding { get; set; } = null!;
    /// <summary>
    /// Name of the binary column in the emitted batch.
    /// </summary>
    private string OutputColumn { get; set; } = null!;

    /// <summary>
    /// Initialize the operator on creation.
    /// </summary>
    /// <param name="context">The pipeline context.</param>
    /// <returns>A task that completes when the initialization is done.</returns>
    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        Config = context.Configuration<Options>();

        // Either the legacy Columns list or ColumnOptions must have an entry; a null Config counts
        // as empty.
        if ((Config?.Columns?.Count ?? 0) == 0 && (Config?.ColumnOptions?.Count ?? 0) == 0)
        {
            // After the fatal error the method returns without setting OutputColumn or
            // TextEncoding.
            context.FatalError("No columns specified for encoding. At least one column is required.");
            return Task.CompletedTask;
        }

        OutputColumn = Config?.Column ?? DefaultColumnName;
        TextEncoding = BinaryEncoding.GetTextEncoding(Config?.DefaultTextEncoding);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolution order is the level's own value, then the operator default, then Fixed.
    /// </summary>
    private static LengthEncoding GetLengthEncoding(ColumnEncoding encoding, Options options)
    {
        var resolved = encoding.LengthEncoding ?? options.DefaultLengthEncoding ?? LengthEncoding.Fixed;
        return resolved;
    }

    /// <summary>
    /// Fixed returns the configured Length, throwing ArgumentNullException (an ArgumentException,
    /// so ExecuteAsync reports its message) when it is missing; the prefix and null-suffix modes
    /// return the array's element count, which becomes the count prefix.
    /// </summary>
    private static int GetEncodingLength(IArrowArray arrowArray, ColumnEncoding encoding, LengthEncoding lengthEncoding)
    {
        var encodingLength = lengthEncoding switch
        {
            LengthEncoding.Fixed => encoding.Length ?? throw new ArgumentNullException("Length", "Column length must be set for fixed length encoding"),
            LengthEncoding.PrefixInt8 or LengthEncoding.PrefixInt16 or LengthEncoding.PrefixInt32 or LengthEncoding.SuffixNull => arrowArray.Length,
            _ => throw new ArgumentException("Invalid length encoding type"),
        };
        return encodingLength;
    }

    /// <summary>
    /// Execute the operator.
    /// </summary>
    /// <param name="context">The pipeline context.</param>
    /// <param name="data">The incoming record batch.</param>
    /// <returns>A task that completes when the processing of the data is done.</returns>
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Every row of every configured column ends up in a single binary value, so the output
        // batch always has one row.
        var records = new RecordBatch.Builder();
        var listBuilder = new BinaryArray.Builder();

        // When ColumnOptions is set, columns is that same list object, so the legacy branch below
        // clears and refills the configuration's own list.
        var columns = Config.ColumnOptions ?? [];

        // 'Legacy' support (Deprecated)
        if (Config.Columns?.Count > 0)
        {
            // Legacy names replace ColumnOptions entirely and carry no DataType or Encoding, so
            // they skip the type check and use operator defaults; unless DefaultLengthEncoding
            // selects a prefix or null-suffix mode they fail, since fixed encoding needs a Length.
            columns.Clear();
            columns.AddRange(Config.Columns.Select(name => new Column { Name = name }));
        }

        try
        {
            // All columns are appended to this one stream, so each column's bytes directly follow
            // the previous column's.
            using var stream = new MemoryStream();

            foreach (var columnOption in columns)
            {
                var column = data.Column(columnOption.Name);

                // A missing column stops the whole batch: an error is emitted and nothing goes to
                // Success.
                if (column == null)
                {
                    await context.EmitAsync(CreateError(context, $"Column with name <{columnOption.Name}> was not found and is required."), Selector.Error);
                    return;
                }

                var isList = column is ListArray;
                var matchesColumnType = column.Data.DataType.TypeId == columnOption.DataType;
                var matchesListType = column is ListArray lst && lst.Values.Data.DataType.TypeId == columnOption.DataType;
                // The check is skipped when DataType is null. For a list column DataType names the
                // element type, so a List<Int32> column passes with Int32 and fails with List.
                if (columnOption.DataType != null && !((!isList && matchesColumnType) || (isList && matchesListType)))
                {
                    await context.EmitAsync(CreateError(context, $"Column <{columnOption.Name}> with type <{column.Data.DataType.TypeId}> is not the expected type <{columnOption.DataType}>."), Selector.Error);
                    return;
                }

                // An absent Encoding becomes an empty ColumnEncoding, so every setting falls back
                // to the operator defaults.
                EncodeArrowArray(column, columnOption, columnOption.Encoding ?? new ColumnEncoding(), stream);
            }

            // The bytes are copied out only after every column succeeded, so an exception leaves
            // no partial output.
            listBuilder.Append(stream.ToArray().AsSpan());
            records.Append(OutputColumn, false, listBuilder);
            var batch = records.Build();

            await context.EmitAsync(batch, Selector.Success);
        }
        catch (InvalidOperationException exception)
        {
            await context.EmitAsync(CreateError(context, exception.Message, exception), Selector.Error);
        }
        catch (ArgumentException exception)
        {
            await context.EmitAsync(CreateError(context, exception.Message, exception), Selector.Error);
        }
        catch (Exception exception)
        {
            // Any other exception is reported with a generic message, the exception itself going
            // to context.Error.
            await context.EmitAsync(CreateError(context, "Unhandled error attempting to encode to binary", exception), Selector.Error);
        }
    }

    private void EncodeArrowArray(IArrowArray column, Column columnOptions, ColumnEncoding encoding, MemoryStream stream)
    {
        // Byte order resolves from this level's encoding, then the operator default, then Lsb, and
        // governs both the values and every length prefix written for this array.
        var byteOrder = encoding.ByteOrder ?? Config.DefaultByteOrder ?? Encode.ByteOrder.Lsb;
        var lengthEncoding = GetLengthEncoding(encoding, Config);
        var length = GetEncodingLength(column, encoding, lengthEncoding);

        // Fixed encoding records no count, so the array must hold exactly Length elements; Length
        // 4 with a 3-element array throws. Inside a list this applies to every row's slice.
        if (lengthEncoding == LengthEncoding.Fixed && length != column.Length)
        {
            throw new ArgumentException($"The length of the incoming data must be equal to the configured column length");
        }

        switch (column)
        {
            case ListArray listArray:
                // The column's own Encoding controls only the outer count prefix; ListEncoding is
                // the encoding for each row's values.
                var listEncoding = columnOptions.ListEncoding ?? throw new ArgumentException("Column list encoding is required", "ListEncoding");
                // Writes the number of list rows; fixed and null-suffix modes write nothing here,
                // and no terminator follows the list.
                EmitLengthPrefixList(listArray.Length, lengthEncoding);
                for (var i = 0; i < listArray.Length; i++)
                {
                    // Each row is encoded as its own array with its own prefix, so a row of 3
                    // Int32 values under PrefixInt8 writes 1 + 12 bytes.
                    var sliced = listArray.GetSlicedValues(i);
                    EncodeArrowArray(sliced, columnOptions, listEncoding, stream);
                }
                break;

            case BooleanArray boolArray:
                // One byte per value, 1 for true and 0 for false.
                EncodeData(boolArray.AsEnumerable(), (span, value) => span[0] = (byte)(value ? 1 : 0));
                break;

            case Int8Array int8Array:
                // In an unchecked context the cast keeps the two's-complement bits, so -1 is
                // written as 0xFF.
                EncodeData(int8Array.AsEnumerable(), (span, value) => span[0] = (byte)value);
                break;

            case UInt8Array uint8Array:
                EncodeData(uint8Array.AsEnumerable(), (span, value) => span[0] = value);
                break;

            // This case must stay above BinaryArray: StringArray derives from BinaryArray in
            // Apache.Arrow, so the reverse order would write strings as raw bytes and ignore the
            // text encoding.
            case StringArray stringArray:
                // Text encoding resolves from the column, then the operator default, then UTF-8.
                var stringEncoding = BinaryEncoding.GetTextEncoding(columnOptions.TextEncoding ?? Config.DefaultTextEncoding ?? "utf-8");

                // A null string is written as zero bytes of content.
                EncodeArray(stringArray, (array, index) => stringEncoding.GetBytes(array.GetString(index) ?? string.Empty));
                break;

            case BinaryArray binaryArray:
                // Binary values are copied as they are; no text encoding applies.
                EncodeArray(binaryArray, (array, index) => array.GetBytes(index));
                break;

            // Each numeric type has one case per byte order; a byte order that is neither Lsb nor
            // Msb matches none of them and reaches the default exception.
            case Int16Array int16Array when byteOrder == Encode.ByteOrder.Lsb:
                EncodeData(int16Array.AsEnumerable(), BinaryPrimitives.WriteInt16LittleEndian);
                break;

            case Int16Array int16Array when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(int16Array.AsEnumerable(), BinaryPrimitives.WriteInt16BigEndian);
                break;

            // For example, 258 is written as 02 01 00 00 under Lsb and 00 00 01 02 under Msb.
            case Int32Array int32Array when byteOrder == Encode.ByteOrder.Lsb:
                EncodeData(int32Array.AsEnumerable(), BinaryPrimitives.WriteInt32LittleEndian);
                break;

            case Int32Array int32Array when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(int32Array.AsEnumerable(), BinaryPrimitives.WriteInt32BigEndian);
                break;

            case Int64Array int64Array when byteOrder == Encode.ByteOrder.Lsb:
                EncodeData(int64Array.AsEnumerable(), BinaryPrimitives.WriteInt64LittleEndian);
                break;

            case Int64Array int64Array when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(int64Array.AsEnumerable(), BinaryPrimitives.WriteInt64BigEndian);
                break;

            case UInt16Array uint16Array when byteOrder == Encode.ByteOrder.Lsb:
                EncodeData(uint16Array.AsEnumerable(), BinaryPrimitives.WriteUInt16LittleEndian);
                break;

            case UInt16Array uint16Array when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(uint16Array.AsEnumerable(), BinaryPrimitives.WriteUInt16BigEndian);
                break;

            case UInt32Array uint32Array when byteOrder == Encode.ByteOrder.Lsb:
                EncodeData(uint32Array.AsEnumerable(), BinaryPrimitives.WriteUInt32LittleEndian);
                break;

            case UInt32Array uint32Array when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(uint32Array.AsEnumerable(), BinaryPrimitives.WriteUInt32BigEndian);
                break;

            case UInt64Array uint64Array when byteOrder == Encode.ByteOrder.Lsb:
                EncodeData(uint64Array.AsEnumerable(), BinaryPrimitives.WriteUInt64LittleEndian);
                break;

            case UInt64Array uint64Array when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(uint64Array.AsEnumerable(), BinaryPrimitives.WriteUInt64BigEndian);
                break;

            case FloatArray floatArray when byteOrder == Encode.ByteOrder.Lsb:
                EncodeData(floatArray.AsEnumerable(), BinaryPrimitives.WriteSingleLittleEndian);
                break;

            case FloatArray floatArray when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(floatArray.AsEnumerable(), BinaryPrimitives.WriteSingleBigEndian);
                break;

            case DoubleArray doubleArray when byteOrder == Encode.ByteOrder.Lsb:
                EncodeData(doubleArray.AsEnumerable(), BinaryPrimitives.WriteDoubleLittleEndian);
                break;

            case DoubleArray doubleArray when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(doubleArray.AsEnumerable(), BinaryPrimitives.WriteDoubleBigEndian);
                break;

            case Date32Array date32Array when byteOrder == Encode.ByteOrder.Lsb:
                // Each date is given a zero offset and written as the Int32 from ToUnixTimeDays.
                EncodeData(date32Array.AsEnumerable().Select(x => new DateTimeOffset(x, TimeSpan.Zero).ToUnixTimeDays()), BinaryPrimitives.WriteInt32LittleEndian);
                break;

            case Date32Array date32Array when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(date32Array.AsEnumerable().Select(x => new DateTimeOffset(x, TimeSpan.Zero).ToUnixTimeDays()), BinaryPrimitives.WriteInt32BigEndian);
                break;

            case Date64Array date64Array when byteOrder == Encode.ByteOrder.Lsb:
                // Dates become milliseconds since the Unix epoch, stored as Int64.
                EncodeData(date64Array.AsEnumerable().Select(x => new DateTimeOffset(x, TimeSpan.Zero).ToUnixTimeMilliseconds()), BinaryPrimitives.WriteInt64LittleEndian);
                break;

            case Date64Array date64Array when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(date64Array.AsEnumerable().Select(x => new DateTimeOffset(x, TimeSpan.Zero).ToUnixTimeMilliseconds()), BinaryPrimitives.WriteInt64BigEndian);
                break;

            case TimestampArray timestampArray when byteOrder == Encode.ByteOrder.Lsb:
                // Timestamps also become Int64 Unix milliseconds, so any sub-millisecond part is
                // dropped.
                EncodeData(timestampArray.AsEnumerable().Select(x => x.ToUnixTimeMilliseconds()), BinaryPrimitives.WriteInt64LittleEndian);
                break;

            case TimestampArray timestampArray when byteOrder == Encode.ByteOrder.Msb:
                EncodeData(timestampArray.AsEnumerable().Select(x => x.ToUnixTimeMilliseconds()), BinaryPrimitives.WriteInt64BigEndian);
                break;

            default:
                // Raised as ArgumentException, which ExecuteAsync reports on the Error selector.
                throw new ArgumentException($"Column type <{column.Data.DataType.TypeId}> is not supported for encoding");
        }

        // Writes variable-size elements: the array count uses this level's length encoding, while
        // each element's size uses the column's element settings.
        void EncodeArray<T>(T array, BinaryEncodeOperator.ElementEncoder<T> encoder) where T : IArrowArray
        {
            EmitLengthPrefixList(array.Length, lengthEncoding);

            // Resolves from ElementEncoding, then the column's Encoding, then the operator
            // default, then Fixed; the encoding passed to this call is not consulted, so for a
            // list of strings ListEncoding only shapes each row's count prefix.
            var columnLengthEncoding = columnOptions.ElementEncoding?.LengthEncoding ?? columnOptions.Encoding?.LengthEncoding ?? Config.DefaultLengthEncoding ?? LengthEncoding.Fixed;
            for (var i = 0; i < array.Length; i++)
            {
                var chunk = encoder(array, i);

                if (columnLengthEncoding == LengthEncoding.Fixed)
                {
                    // Width comes from ElementEncoding, then Encoding, else 0. With width 5, "abc"
                    // becomes 61 62 63 00 00 and "abcdefg" keeps its first five bytes; with width
                    // 0 each element writes nothing.
                    var elementLength = columnOptions?.ElementEncoding?.Length ?? columnOptions?.Encoding?.Length ?? 0;
                    var copyLength = Math.Min(chunk.Length, elementLength);
                    var paddingLength = Math.Max(0, elementLength - chunk.Length);

                    stream.Write(chunk[..copyLength]);
                    for (var p = 0; p < paddingLength; p++)
                    {
                        stream.WriteByte(0);
                    }
                }
                else
                {
                    // Writes the byte count, not the character count, in the column's byte order;
                    // PrefixInt8 keeps only the low 8 bits, so a 300-byte value records 44 in an
                    // unchecked context.
                    EmitLengthPrefixList(chunk.Length, columnLengthEncoding);
                    stream.Write(chunk);
                    if (columnLengthEncoding == LengthEncoding.SuffixNull)
                    {
                        // SuffixNull writes no prefix, so this zero byte is the element's only end
                        // marker.
                        stream.WriteByte(0);
                    }
                }
            }
        }

        // Writes a count in the enclosing byteOrder. Fixed and SuffixNull write nothing, as does a
        // 16- or 32-bit prefix under a byte order other than Lsb or Msb; the casts truncate, so
        // 70000 under PrefixInt16 records 4464.
        void EmitLengthPrefixList(int len, LengthEncoding columnLengthEncoding)
        {
            switch (columnLengthEncoding)
            {
                case LengthEncoding.PrefixInt8:
                    EncodeValue((byte)len, static (span, value) => span[0] = value);
                    break;

                case LengthEncoding.PrefixInt16 when byteOrder == Encode.ByteOrder.Lsb:
                    EncodeValue((ushort)len, BinaryPrimitives.WriteUInt16LittleEndian);
                    break;

                case LengthEncoding.PrefixInt16 when byteOrder == Encode.ByteOrder.Msb:
                    EncodeValue((ushort)len, BinaryPrimitives.WriteUInt16BigEndian);
                    break;

                case LengthEncoding.PrefixInt32 when byteOrder == Encode.ByteOrder.Lsb:
                    EncodeValue((uint)len, BinaryPrimitives.WriteUInt32LittleEndian);
                    break;

                case LengthEncoding.PrefixInt32 when byteOrder == Encode.ByteOrder.Msb:
                    EncodeValue((uint)len, BinaryPrimitives.WriteUInt32BigEndian);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void EncodeData<T>(IEnumerable<T> values, EncodeFunction<T> encoder) where T : unmanaged
        {
            // The prefix is the array length from GetEncodingLength; under fixed encoding nothing
            // is written.
            EmitLengthPrefixList(length, lengthEncoding);
            foreach (var value in values)
            {
                EncodeValue(value, encoder);
            }

            // This array-level zero terminator is added only for fixed-width values. String and
            // binary arrays get no terminator after the whole array.
            if (lengthEncoding == LengthEncoding.SuffixNull)
            {
                EncodeValue((byte)0, static (span, _) => span[0] = 0);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void EncodeValue<T>(T value, EncodeFunction<T> encoder) where T : unmanaged
        {
            // The buffer is exactly the size of T, for example 4 bytes for uint and 8 for double,
            // and is written whole once the encoder fills it.
            Span<byte> buffer = stackalloc byte[Unsafe.SizeOf<T>()];
            encoder(buffer, value);
            stream.Write(buffer);
        }
    }

    /// <summary>
    /// Logs through context.Error, then builds a one-row batch with a non-nullable ErrorMessage
    /// string column; callers emit it on the Error selector.
    /// </summary>
    private static RecordBatch CreateError(IPipelineOperatorContext context, string message, Exception? exception = null)
    {
        context.Error(exception, message);
        return new RecordBatch.Builder()
            .Append("ErrorMessage", false, x => x.String(b => b.Append(message)))
            .Build();
    }

    /// <summary>
    /// Returns the bytes of the element at index; EncodeArray uses it for strings and binary
    /// values.
    /// </summary>
    private delegate ReadOnlySpan<byte> ElementEncoder<in T>(T array, int index) where T : IArrowArray;
}
