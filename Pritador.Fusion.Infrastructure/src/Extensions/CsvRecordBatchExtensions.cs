/*
 * Writes an Arrow record batch to a stream as CSV, row by row. WriteCsvAsync builds a CsvHelper
 * configuration from the options, sets the date format for DateTime and DateTimeOffset fields,
 * optionally writes a header of schema field names, then for each row switches on each column's
 * concrete Arrow array type to pick how the cell is read. Numeric columns go through a shared
 * generic helper; boolean, string, date, timestamp and decimal columns are read directly, and any
 * other column type aborts the write with an exception. The caller's stream is left open.
 */
using System.Text;
using Apache.Arrow;
using CsvHelper;
using CsvHelper.Configuration;

namespace Pritador.Fusion.Infrastructure.Extensions;

public static class CsvRecordBatchExtensions
{
    /// <summary>
    /// A fixed culture keeps number formatting, such as the decimal point, the same whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo
        DefaultCultureInfo = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    public static async ValueTask WriteCsvAsync(this RecordBatch recordBatch, Stream stream, CsvRecordBatchOptions? options = null)
    {
        // Declared before the CsvWriter so it is disposed after it, letting the writer's buffered
        // text flush into it and then into the stream; leaveOpen keeps the caller's stream usable
        // afterwards.
        await using var streamWriter = new StreamWriter(stream, null, leaveOpen: true);

        // Same values as the record's parameter defaults, used when no options are passed.
        options ??= new CsvRecordBatchOptions(",", "\r\n", true, "utf-8", "O");

        var csvConfig = new CsvConfiguration(DefaultCultureInfo)
        {
            Delimiter = options.ColumnDelimiter,
            NewLine = options.RowDelimiter,
            Encoding = TextEncoding.GetEncoding(options.Encoding),
            HasHeaderRecord = options.IncludeHeader,
            BufferSize = 4096,
        };

        await using var csv = new CsvWriter(streamWriter, csvConfig, leaveOpen: true);

        // Applies the configured format, round-trip "O" by default, to every DateTime and
        // DateTimeOffset cell, which covers the date and timestamp columns below.
        var dateFormat = new[] { options.DatetimeFormat };
        csv.Context.TypeConverterOptionsCache.GetOptions<DateTime>().Formats = dateFormat;
        csv.Context.TypeConverterOptionsCache.GetOptions<DateTimeOffset>().Formats = dateFormat;

        // The header row is written by hand here since cells are written field by field.
        if (options.IncludeHeader)
        {
            foreach (var (_, field) in recordBatch.Schema.Fields)
                csv.WriteField(field.Name);
            await csv.NextRecordAsync();
        }

        // Outer loop over rows and inner loop over columns: each row writes one cell per column in
        // column index order, then ends the record.
        for (var rowIdx = 0; rowIdx < recordBatch.Length; rowIdx++)
        {
            for (var colIdx = 0; colIdx < recordBatch.ColumnCount; colIdx++)
            {
                var column = recordBatch.Column(colIdx);
                var field = recordBatch.Schema.GetFieldByIndex(colIdx);

                // Determine the type to decide how the value is read
                switch (column)
                {
                    case BooleanArray boolArray:
                        csv.WriteField(boolArray.GetValue(rowIdx));
                        break;
                    
                    case UInt8Array uint8Array:
                        WriteArrayValue(uint8Array, rowIdx, csv);
                        break;
                    case UInt16Array uint16Array:
                        WriteArrayValue(uint16Array, rowIdx, csv);
                        break;
                    case UInt32Array uint32Array:
                        WriteArrayValue(uint32Array, rowIdx, csv);
                        break;
                    case UInt64Array uint64Array:
                        WriteArrayValue(uint64Array, rowIdx, csv);
                        break;

                    // signed
                    case Int8Array int8Array:
                        WriteArrayValue(int8Array, rowIdx, csv);
                        break;
                    case Int16Array int16Array:
                        WriteArrayValue(int16Array, rowIdx, csv);
                        break;
                    case Int32Array int32Array:
                        WriteArrayValue(int32Array, rowIdx, csv);
                        break;
                    case Int64Array int64Array:
                        WriteArrayValue(int64Array, rowIdx, csv);
                        break;

                    // floating
                    case FloatArray floatArray:
                        WriteArrayValue(floatArray, rowIdx, csv);
                        break;
                    case DoubleArray doubleArray:
                        WriteArrayValue(doubleArray, rowIdx, csv);
                        break;
                    case StringArray stringArray:
                        csv.WriteField(stringArray.GetString(rowIdx));
                        break;

                    // temporals
                    case Date32Array date32Array:
                        csv.WriteField(date32Array.GetDateTime(rowIdx));
                        break;
                    case Date64Array date64Array:
                        csv.WriteField(date64Array.GetDateTime(rowIdx));
                        break;
                    case TimestampArray timestampArray:
                        csv.WriteField(timestampArray.GetTimestamp(rowIdx));
                        break;

                    // decimal
                    case Decimal128Array decimal128Array:
                        // A null decimal is written as an empty cell.
                        csv.WriteField(decimal128Array.GetValue(rowIdx)?.ToString() ?? string.Empty);
                        break;

                    default:
                        // Reached for any Arrow type not matched above, so an unsupported column
                        // fails the whole write at its first row.
                        throw new ArgumentException($"Unsupported type <{field!.DataType.TypeId}>");
                }
            }
            await csv.NextRecordAsync();
        }
    }

    /// <summary>
    /// Writes one cell from any primitive numeric array; GetValue returns a nullable, so a null
    /// slot goes to the writer as null.
    /// </summary>
    private static void WriteArrayValue<T>(PrimitiveArray<T> array, int index, CsvWriter csv) where T : struct, IEquatable<T>
    {
        csv.WriteField(array.GetValue(index));
    }

    /// <summary>
    /// Options for the CSV layout; Encoding is a name resolved by TextEncoding.GetEncoding and
    /// DatetimeFormat is a .NET date format string.
    /// </summary>
    public record CsvRecordBatchOptions(
        string ColumnDelimiter = ",",
        string RowDelimiter = "\r\n",
        bool IncludeHeader = true,
        string Encoding = "utf-8",
        string DatetimeFormat = "O");
}
