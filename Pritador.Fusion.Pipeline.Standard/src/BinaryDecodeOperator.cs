/*
 * Decodes one packed binary value into a batch of typed Arrow columns. ExecuteAsync takes the
 * bytes of the first value in the incoming binary column. It walks them with a single cursor and
 * calls Decode once per configured column, in list order, so each column starts where the previous
 * one stopped. Decode works out the count, byte order, type and text encoding from the column
 * settings and the operator defaults, then uses the DecodeValue overloads to read lengths and
 * fixed-size values while moving the cursor. Running out of bytes raises
 * ArgumentOutOfRangeException, which ExecuteAsync turns into an error batch on the Error output;
 * otherwise the decoded columns go out as one batch on the Success output.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Standard.Encode;

namespace Pritador.Fusion.Pipeline.Standard
{
    public class BinaryDecodeOperator : BasePipelineOperator
    {
        /// <summary>
        /// Decoded batches go to Success. A missing configuration, a missing input column and short
        /// data go to Error.
        /// </summary>
        public enum Selector
        {
            Success,
            Error
        }
        
        /// <summary>
        /// Settings for the whole operator; each Default value applies to any column whose own
        /// encoding leaves that setting null.
        /// </summary>
        public class Options
        {
            public List<ColumnOptions> ColumnOptions { get;set; }
            /// <summary>
            /// Name of the incoming binary column to read; when it is null, "Data" is used.
            /// </summary>
            public string Column { get;set; }
            public string DefaultTextEncoding { get;set; }
            /// <summary>
            /// When both the column setting and this default are null, Fixed is used.
            /// </summary>
            public LengthEncoding? DefaultLengthEncoding { get;set; }
            /// <summary>
            /// When both the column setting and this default are null, Lsb is used.
            /// </summary>
            public ByteOrder? DefaultByteOrder { get; set; }
        }


        /// <summary>
        /// Encoding sets the value count of the column. ListEncoding is required for List columns
        /// and drives each element. ElementEncoding sets the length of each Binary or String value
        /// and falls back to Encoding.
        /// </summary>
        public class ColumnOptions
        {
            public string Name { get; set; }
            /// <summary>
            /// A null data type is decoded as Int32.
            /// </summary>
            public ArrowTypeId? DataType { get; set; }
            public ColumnEncoding Encoding { get; set; }
            public ColumnEncoding ListEncoding { get; set; }
            public ColumnEncoding ElementEncoding { get; set; }
            
            /// <summary>
            /// Name passed to BinaryEncoding.GetTextEncoding for String columns; it falls back to
            /// the operator default, then to "utf-8".
            /// </summary>
            public string TextEncoding { get; set; }
        }

        public class ColumnEncoding
        {
            public ByteOrder? ByteOrder { get; set; }
            public LengthEncoding? LengthEncoding { get; set; }
            /// <summary>
            /// Only used with Fixed length encoding: it is the value count of a column (1 when
            /// null) or the byte length of each Binary or String value (0 when null).
            /// </summary>
            public int? Length { get; set; }
        }
        


        /// <summary>
        /// Set by ExecuteAsync on every call and read by Decode for the default encodings, so
        /// Decode relies on ExecuteAsync having loaded it first.
        /// </summary>
        private Options Config { get; set; }

        private static readonly string DefaultColumnName = "Data";
        
        private string OutputColumn { get; set; }
        
        public override async Task ExecuteAsync(IPipelineOperatorContext context,
            RecordBatch data, CancellationToken cancellationToken)
        {
            var localData = data;
            
            // The column name is worked out before the null check below, which is why
            // Config?.Column has to tolerate a null configuration.
            Config = context.Configuration<Options>();
            var outputColumn = Config?.Column ?? DefaultColumnName;
            OutputColumn = outputColumn;

            if (Config == null)
            {
                context.Error($"No incoming dataset to decode");
                await context.EmitAsync(PipelineConstants.EmptyRecordBatch, Selector.Error);
                return;
            }
            
            // The lookup gives null both when the name is absent and when the column is not a
            // BinaryArray, so either case goes to the Error output.
            var currentValueColumn = localData.Schema.FieldsLookup.Contains(outputColumn) ? localData.Column(outputColumn) as BinaryArray : null;
            if (currentValueColumn == null)
            {
                context.Error($"No binary column <{outputColumn}> exists in the incoming dataset");
                await context.EmitAsync(PipelineConstants.EmptyRecordBatch, Selector.Error);
                return;
            }
            
            // Only the bytes of the first record's value are decoded. The slice starts at offset 0
            // of the value buffer and is as long as value 0; a column without rows has no bytes.
            var buffer = currentValueColumn.Length == 0 ? ReadOnlyMemory<byte>.Empty : currentValueColumn.ValueBuffer.Memory.Slice(0, currentValueColumn.GetValueLength(0));
            var columnBuilder = new RecordBatch.Builder();

            // Shared read position in buffer. Each Decode call moves it forward, so the columns
            // are read back to back in configuration order.
            var cursor = 0;  
            try
            {
                // A null ColumnOptions list decodes nothing, and a batch with no columns is
                // emitted.
                foreach (var columnOption in Config.ColumnOptions ?? new List<ColumnOptions>())
                {
                    var columnArray = Decode(columnOption, columnOption.Encoding, ref buffer, ref cursor);
                    
                    // Each column is appended as non-nullable under its configured name.
                    columnBuilder.Append(columnOption.Name, false, columnArray);
                }
            }
            catch (ArgumentOutOfRangeException _)
            {
                // The bounds checks in CheckPrefixLength and DecodeValue and out-of-range slices
                // all end up here. The error batch carries a single ErrorMessage string column,
                // and CreateError also logs the message.
                await context.EmitAsync(CreateError(context, "Insufficient data. The length of the data is too small to decode based on the column configuration." +
                                                             "Check the column configuration and verify the incoming data is correct."), Selector.Error);
                return;
            }

            // Leftover bytes only cause a warning: with a 10-byte value and columns that use 8
            // bytes, cursor is 8 and the success batch is still emitted.
            if (cursor < buffer.Length)
            {
                context.Warning($"<{cursor}> out of <{buffer.Length}> byte(s) were decoded. " +
                                "This may indicate a mistake in the column configuration or may suggest corrupted or incomplete data. " +
                                "If the configuration is valid and the remaining bytes are not necessary, this warning may be ignored.");
            }
            
            var recordBatch = columnBuilder.Build();
            await context.EmitAsync(recordBatch,  Selector.Success);
        }

        /// <summary>
        /// Logs the message on the context and wraps it in a one-row batch with a single
        /// non-nullable ErrorMessage string column.
        /// </summary>
        private RecordBatch CreateError(IPipelineOperatorContext context, string message)
        {
            context.Error(message);
            return new RecordBatch.Builder().Append("ErrorMessage", false, x => x.String(v => v.Append(message))).Build();
        }
        
        
        /// <summary>
        /// Decodes one column at the cursor: first its value count from the length encoding, then
        /// that many values of the chosen type, with each read moving cursor forward. buffer is
        /// read but never reassigned.
        /// </summary>
        private IArrowArray Decode(ColumnOptions columnOptions, ColumnEncoding columnEncoding, ref ReadOnlyMemory<byte> buffer, ref int cursor)
        {
            columnEncoding ??= new ColumnEncoding();
            
            // Column setting first, then the operator default, then Fixed; byte order below
            // follows the same order, ending in Lsb.
            var valueLengthEncoding = columnEncoding.LengthEncoding ?? Config?.DefaultLengthEncoding ?? LengthEncoding.Fixed;
            var byteOrder = columnEncoding.ByteOrder ?? Config?.DefaultByteOrder ?? ByteOrder.Lsb;
            // Only used when the length encoding is Fixed, so a column without a Length holds a
            // single value.
            var valueLength = columnEncoding.Length ?? 1;
            
            var arrowTypeId = columnOptions.DataType ?? ArrowTypeId.Int32; 
            var textEncoding = columnOptions.TextEncoding ?? Config?.DefaultTextEncoding ?? "utf-8"; 
            
            // arrayLength is the number of values in this column. PrefixInt8 over bytes 03 …
            // returns 3 and moves cursor past the prefix byte; Fixed reads nothing and returns
            // valueLength; SuffixNull counts the bytes up to the next zero.
            var arrayLength = DecodeValue(valueLengthEncoding, valueLength, ref buffer, ref cursor);
            
            if (arrowTypeId == ArrowTypeId.List)
            {
                var arrayBuilder = new ListArray.Builder(arrowTypeId.ToArrowType());
                var elementEncoding = columnOptions.ListEncoding ?? throw new ArgumentNullException(nameof(columnOptions), "Array columns require an encoding configuration");

                // Each element is decoded by a recursive call that uses ListEncoding as its
                // encoding, reads its own count and shares the cursor. The List path returns
                // before the SuffixNull terminator skip at the end of the method.
                for (int idx = 0; idx < arrayLength; idx++)
                {
                    var columnArray = Decode(columnOptions, elementEncoding, ref buffer, ref cursor);
                    Pritador.Arrow.Algorithms.AppendObjectAlgorithm.Append(arrayBuilder, columnArray);
                }
                
                return arrayBuilder.Build();
            }
            
            // Types with no case below produce an empty array and leave cursor where the count
            // left it.
            var destinationArrayBuilder = BuilderExtension.BuilderOf(arrowTypeId.ToArrowType());
            
            switch (arrowTypeId)
            {
                // Single-byte readers: Boolean is true for any non-zero byte, and Int8 reads the
                // byte as signed, so 0xFF becomes -1.
                case ArrowTypeId.Boolean: DecodeValue(destinationArrayBuilder, arrayLength, span => span[0] != 0, ref buffer, ref cursor); break;
                case ArrowTypeId.UInt8: DecodeValue(destinationArrayBuilder, arrayLength, span => span[0], ref buffer, ref cursor); break;
                case ArrowTypeId.Int8:  DecodeValue(destinationArrayBuilder, arrayLength, span => (sbyte)span[0], ref buffer, ref cursor); break;
                
                case ArrowTypeId.Binary:
                    var binaryEncoding = columnOptions.ElementEncoding ?? columnOptions.Encoding;
                    var binaryLengthEncoding = binaryEncoding?.LengthEncoding ?? Config?.DefaultLengthEncoding ?? LengthEncoding.Fixed;
                    
                    for (int i = 0; i < arrayLength; i++)
                    {
                        // Fixed gives every value Length bytes (0 when unset). A prefix is read
                        // before each value. SuffixNull measures up to the next zero byte without
                        // consuming it.
                        var valueLengthRequired = DecodeValue(binaryLengthEncoding, binaryEncoding?.Length ?? 0, ref buffer, ref cursor);

                        // Slice throws ArgumentOutOfRangeException when fewer than
                        // valueLengthRequired bytes remain, which ExecuteAsync reports as
                        // insufficient data.
                        var valueBuffer = buffer.Slice(cursor, valueLengthRequired);
                        
                        Pritador.Arrow.Algorithms.AppendObjectAlgorithm.Append(destinationArrayBuilder, valueBuffer);
                        cursor += valueLengthRequired;
                        
                        // Steps over this value's zero terminator: for bytes 41 42 00 the value is
                        // 2 bytes long and cursor moves 3.
                        if (binaryLengthEncoding == LengthEncoding.SuffixNull)
                        {
                            cursor++;
                        }
                    }
                    break;
                
                case ArrowTypeId.String:
                    var keyEncoding = columnOptions.ElementEncoding ?? columnOptions.Encoding;
                    var keyLengthEncoding = keyEncoding?.LengthEncoding ?? Config?.DefaultLengthEncoding ?? LengthEncoding.Fixed;
                    
                    for (int i = 0; i < arrayLength; i++)
                    {
                        // Same length rules as the Binary case; the bytes are turned into text
                        // with the column's text encoding instead of being appended raw.
                        var keyValueLengthEncoding = keyLengthEncoding;
                        var keyValueLength = keyEncoding?.Length ??   0; 
                        
                        var valueLengthRequired = DecodeValue(keyValueLengthEncoding, keyValueLength, ref buffer, ref cursor);

                        var valueBuffer = buffer.Slice(cursor, valueLengthRequired);
                        
                        // The encoding is looked up by name again for every value.
                        var textEncodingValue = BinaryEncoding.GetTextEncoding(textEncoding);
                        
                        ((StringArray.Builder)destinationArrayBuilder).Append(textEncodingValue.GetString(valueBuffer.Span));
                        cursor += valueLengthRequired;   
                        
                        
                        // Steps over the zero terminator after each string, as in the Binary case.
                        if (keyLengthEncoding == LengthEncoding.SuffixNull)
                        {
                            cursor++;
                        }
                    }
                    break;
                
                case ArrowTypeId.Int16:
                    // Byte order applies only to values, not to length prefixes. If it is neither
                    // Lsb nor Msb, no values are read and cursor does not move.
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt16LittleEndian, ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt16BigEndian, ref buffer, ref cursor);
                    }
                    break;
                
                case ArrowTypeId.Int32:
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt32LittleEndian, ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt32BigEndian,ref buffer, ref cursor);
                    }
                    break;
                
                
                case ArrowTypeId.Int64:
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt64LittleEndian, ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt64BigEndian, ref buffer, ref cursor);
                    }
                    break;
                
                
                case ArrowTypeId.UInt16:
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadUInt16LittleEndian, ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadUInt16BigEndian, ref buffer, ref cursor);
                    }
                    break;
                
                case ArrowTypeId.UInt32:
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadUInt32LittleEndian, ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadUInt32BigEndian, ref buffer, ref cursor);
                    }
                    break;
                
                case ArrowTypeId.UInt64:
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadUInt64LittleEndian, ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadUInt64BigEndian, ref buffer, ref cursor);
                    }
                    break;
                
                case ArrowTypeId.Float:
                    
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadSingleLittleEndian, ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadSingleBigEndian, ref buffer, ref cursor);
                    }
                    break;
                
                case ArrowTypeId.Double:
                    
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadDoubleLittleEndian, ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadDoubleBigEndian, ref buffer, ref cursor);
                    }
                    break;
                
                case ArrowTypeId.Date32:
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        // The Int32 is a count of days from the Unix epoch in UTC; a stored 2
                        // becomes midnight two days after the epoch.
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt32LittleEndian, x => DateTimeOffset.UnixEpoch.UtcDateTime + TimeSpan.FromDays(x), ref buffer, ref cursor);
                        
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt32BigEndian, x => DateTimeOffset.UnixEpoch.UtcDateTime + TimeSpan.FromDays(x), ref buffer, ref cursor);
                    }
                    break;
                
                case ArrowTypeId.Date64:
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        // The Int64 is milliseconds since the Unix epoch in UTC; 86400000 becomes
                        // one day after the epoch.
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt64LittleEndian, x => DateTimeOffset.FromUnixTimeMilliseconds(x).UtcDateTime, ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt64BigEndian, x => DateTimeOffset.FromUnixTimeMilliseconds(x).UtcDateTime,ref buffer, ref cursor);
                    }
                    break;
                
                case ArrowTypeId.Timestamp:
                    if (byteOrder == ByteOrder.Lsb)
                    {
                        // Timestamp values are read as Int64 milliseconds since the Unix epoch,
                        // the same as Date64.
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt64LittleEndian, x => DateTimeOffset.FromUnixTimeMilliseconds(x).UtcDateTime,ref buffer, ref cursor);
                    }
                    else if (byteOrder == ByteOrder.Msb)
                    {
                        DecodeValue(destinationArrayBuilder, arrayLength, BinaryPrimitives.ReadInt64BigEndian, x => DateTimeOffset.FromUnixTimeMilliseconds(x).UtcDateTime, ref buffer, ref cursor);
                    }
                    break;
            }

            // Steps over the zero that ended this column's count. SuffixNull counting does not
            // consume it, so without this step the next column would start on the terminator.
            if (valueLengthEncoding == LengthEncoding.SuffixNull)
            {
                cursor++;
            }

            return destinationArrayBuilder.Build();
        }

        /// <summary>
        /// Returns a length or count. A Fixed value is returned without checking it against the
        /// buffer, and prefixes are always read little-endian whatever the column byte order is.
        /// </summary>
        private int DecodeValue(LengthEncoding valueLengthEncoding, int valueLength, ref ReadOnlyMemory<byte> buffer, ref int cursor)
        {
            switch (valueLengthEncoding)
            {
                case LengthEncoding.Fixed:
                    return valueLength;
                case LengthEncoding.PrefixInt8:
                    // The prefix byte is unsigned, 0 to 255. After the read, cursor sits past the
                    // prefix, so the check measures only the bytes that follow.
                    int prefixInt8 = DecodeValue(span => span[0], ref buffer, ref cursor);
                    // For example, prefix 03 followed by only 2 bytes throws.
                    return CheckPrefixLength(prefixInt8, buffer, cursor);
                case LengthEncoding.PrefixInt16:
                    int prefixInt16 = DecodeValue(BinaryPrimitives.ReadInt16LittleEndian, ref buffer, ref cursor);
                    return CheckPrefixLength(prefixInt16, buffer, cursor);
                case LengthEncoding.PrefixInt32:
                    int prefixInt32 = DecodeValue(BinaryPrimitives.ReadInt32LittleEndian, ref buffer, ref cursor);
                    return CheckPrefixLength(prefixInt32, buffer, cursor);
                case LengthEncoding.SuffixNull:
                    // Scans from cursor to the first zero byte or the end of the buffer, then
                    // moves cursor back, so the caller reads the counted bytes itself. Bytes 41 42
                    // 00 at cursor 0 give 2, with cursor back at 0.
                    valueLength = 0;
                    while (cursor < buffer.Length)
                    {
                        if (buffer.Span[cursor] == 0)
                        {
                            break;
                        }

                        cursor++;
                        valueLength++;
                    }

                    cursor -= valueLength;
                
                    return valueLength;
            }
            
            // Reached for LengthEncoding values that have no case above; ExecuteAsync does not
            // catch this exception.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Negative lengths, which the Int16 and Int32 prefixes can produce, and lengths running
        /// past the end throw ArgumentOutOfRangeException, the type that ExecuteAsync maps to the
        /// insufficient-data error.
        /// </summary>
        private static int CheckPrefixLength(int length, ReadOnlyMemory<byte> buffer, int cursor)
        {
            if (length < 0 || cursor < 0 || length > buffer.Length - cursor)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            return length;
        }
        
        /// <summary>
        /// Works like the overload below, but passes each raw value through transform before
        /// appending it. The date cases use it to turn day and millisecond counts into DateTime.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DecodeValue<T, TValue>(IArrowArrayBuilder destinationArrayBuilder, int length, DecodeFunction<T> decode, Func<T, TValue> transform, ref ReadOnlyMemory<byte> buffer, ref int cursor) where T : unmanaged
        {
            for (int i = 0; i < length; i++)
            {
                var value = transform(DecodeValue(decode, ref buffer, ref cursor));
                Pritador.Arrow.Algorithms.AppendObjectAlgorithm.Append(destinationArrayBuilder, value);
            }
        }
        
        /// <summary>
        /// Reads length consecutive values of T and appends each one to the builder; a length of 0
        /// appends nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DecodeValue<T>(IArrowArrayBuilder destinationArrayBuilder, int length, DecodeFunction<T> decode, ref ReadOnlyMemory<byte> buffer, ref int cursor) where T : unmanaged
        {
            for (int i = 0; i < length; i++)
            {
                var value = DecodeValue(decode, ref buffer, ref cursor);
                Pritador.Arrow.Algorithms.AppendObjectAlgorithm.Append(destinationArrayBuilder, value);
            }
        }
        
        
        /// <summary>
        /// Checks that one value of Unsafe.SizeOf&lt;T&gt;() bytes fits at cursor, hands the
        /// decoder the rest of the buffer (read from its start), then moves cursor by that size. An
        /// Int32 at cursor 4 of a 10-byte buffer passes (6 ≥ 4) and leaves cursor at 8; at cursor 8
        /// it throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private T DecodeValue<T>(DecodeFunction<T> decoder, ref ReadOnlyMemory<byte> buffer, ref int cursor) where T: unmanaged
        {
            var byteCount = Unsafe.SizeOf<T>();

            if (cursor < 0 || buffer.Length - cursor < byteCount)
            {
                throw new ArgumentOutOfRangeException(nameof(buffer));
            }
            
            var value = decoder(buffer.Slice(cursor, buffer.Length - cursor).Span);
            cursor += byteCount;
            return value;
        }

        /// <summary>
        /// Matches both the BinaryPrimitives read methods and the single-byte lambdas above, so
        /// either can be passed as a decoder.
        /// </summary>
        private delegate T DecodeFunction<out T>(ReadOnlySpan<byte> span);
        
    }
}
