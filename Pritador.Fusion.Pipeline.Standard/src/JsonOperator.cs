using Apache.Arrow;
using Apache.Arrow.Memory;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Pipeline Operator that converts RecordBatch data into JSON strings, either as UTF-8 text or as binary blobs.
/// </summary>
public class JsonOperator : BasePipelineOperator
{
    private const string DefaultColumnName = "Content";

    /// <summary>
    /// Configuration options for the JSON operator.
    /// Controls field selection, encoding, date formatting, and output mode.
    /// </summary>
    public class Options
    {
        public List<string>? Fields { get; set; }               // Optional list of column names to include
        public string? Encoding { get; set; }                   // Text encoding for binary output
        public bool Binary { get; set; }                        // Whether to output as binary
        public string? BinaryArrayEncoding { get; set; }        // Binary encoding for arrays (e.g., base64)
        public string? DateEncoding { get; set; }               // Format for timestamps and date fields
        public bool IgnoreNulls { get; set; }                   // Whether to skip null values in output
        public string? OutputColumn { get; set; }               // Name of the output field containing the serialized JSON
    }

    public enum Selector
    {
        Success = 0,
        Error = 1,
    }

    private Options Config { get; set; } = null!;
    private Encoding Encoding { get; set; } = null!;
    private bool BinaryBase64 { get; set; }

    /// <summary>
    /// Initializes the operator with configuration from the pipeline context.
    /// Parses encoding options and sets up binary output mode if required.
    /// </summary>
    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        Config = context.Configuration<Options>();

        // Config.Encoding also drives the "Encoding" column emitted with binary output, so the
        // same value must be both resolvable here and meaningful downstream.
        // Without a setting, binary output is UTF-8.
        if (!TextEncoding.TryGetEncoding(Config.Encoding ?? TextEncoding.Utf8, out var encoding))
        {
            context.FatalError("Unsupported text encoding");
            // After a fatal error Encoding stays unset; ExecuteAsync must not run or binary output
            // would dereference it.
            return Task.CompletedTask;
        }

        Encoding = encoding;
        // Exact, case-sensitive match: any other value, including null, writes binary columns as
        // JSON arrays of byte numbers.
        BinaryBase64 = Config.BinaryArrayEncoding == "base64";

        return Task.CompletedTask;
    }

    /// <summary>
    /// Serializes each row in the incoming RecordBatch to JSON.
    /// Produces either UTF-8 strings or binary output depending on the user configuration.
    /// Emits the result using the configured output column name.
    /// </summary>
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        try
        {
            // Blank or whitespace names fall back to "Content", so the output column always has a
            // usable name.
            var outputColumnName = string.IsNullOrWhiteSpace(Config.OutputColumn)
                ? DefaultColumnName
                : Config.OutputColumn!;
            // The builder type chosen here must match the Config.Binary branches below, which cast
            // it back to the concrete type.
            IArrowArrayBuilder builder = Config.Binary
                ? builder = new BinaryArray.Builder()
                : builder = new StringArray.Builder();

            using var stream = new MemoryStream();

            for (int i = 0; i < data.Length; i++)
            {
                // One stream is reused for every row; resetting position and length keeps a
                // shorter row from carrying trailing bytes of a longer one.
                stream.Position = 0;
                stream.SetLength(0);
                // A fresh writer per row is needed because a Utf8JsonWriter holds object state and
                // cannot start a second root value.
                await using var writer = new Utf8JsonWriter(stream);

                Write(writer, data, i);
                await writer.FlushAsync(cancellationToken);

                if (Config.Binary)
                {
                    // The writer always produces UTF-8, so the bytes are decoded to text and
                    // re-encoded in the configured encoding, e.g. UTF-16 doubles the byte count of
                    // ASCII text.
                    var intermediateStr = Encoding.UTF8.GetString(stream.ToArray());
                    var encoded = Encoding.GetBytes(intermediateStr);
                    builder.Cast<BinaryArray.Builder>().Append(encoded.AsSpan());
                }
                else
                {
                    // Non-binary output keeps the writer's UTF-8 bytes as they are, so
                    // Config.Encoding has no effect here.
                    builder.Cast<StringArray.Builder>().Append(stream.ToArray().AsSpan());
                }
            }

            RecordBatch outputRecordBatch;

            if (Config.Binary)
            {
                // Every row gets the same encoding name, one per built value, so the two columns
                // stay equal in length.
                var encodings = Enumerable.Range(0, builder.Length).Select(x => Config.Encoding!);

                outputRecordBatch = new RecordBatch.Builder()
                    .Append(outputColumnName, false, builder.Build())
                    .Append("Encoding", false, x => x.String(b => b.AppendRange(encodings)))
                    .Build();
            }
            else
            {
                outputRecordBatch = new RecordBatch.Builder()
                    .Append(outputColumnName, false, builder.Build())
                    .Build();
            }

            await context.EmitAsync(outputRecordBatch, Selector.Success);
        }
        catch (Exception)
        {
            await context.EmitAsync(null, Selector.Error);
        }
    }

    /// <summary>
    /// Writes an individual field value to the JSON writer, applying date formatting and type conversions as needed.
    /// </summary>
    private void WriteField(Utf8JsonWriter writer, Field field, IArrowArray array, int index)
    {
        void WriteDateTime(DateTimeOffset dateTimeOffset)
        {
            // Unrecognised or missing DateEncoding writes JSON null rather than failing, so dates
            // disappear silently from output.
            switch (Config.DateEncoding)
            {
                case "milliseconds":
                    writer.WriteNumberValue(dateTimeOffset.ToUnixTimeMilliseconds());
                    return;
                case "seconds":
                    writer.WriteNumberValue(dateTimeOffset.ToUnixTimeSeconds());
                    return;
                case "iso":
                    writer.WriteStringValue(dateTimeOffset.ToIsoString(CultureInfo.InvariantCulture));
                    return;
                case "iso-date":
                    writer.WriteStringValue(dateTimeOffset.ToIsoDateString(CultureInfo.InvariantCulture));
                    return;
                case "iso-time":
                    writer.WriteStringValue(dateTimeOffset.ToIsoTimeString(CultureInfo.InvariantCulture));
                    return;
                case "rfc2616":
                    writer.WriteStringValue(dateTimeOffset.ToHttpString(CultureInfo.InvariantCulture));
                    return;
                default:
                    writer.WriteNullValue();
                    return;
            }
        }

        // The property name is written before the value; every case below must write exactly one
        // value or the object becomes invalid JSON.
        writer.WritePropertyName(field.Name);

        switch (array)
        {
            case BooleanArray baa: writer.WriteBooleanValue(baa.GetValue(index).GetValueOrDefault()); break;
            // Null cells never reach here (Write handles them), so raw Values are read.
            case Int8Array value: writer.WriteNumberValue(value.Values[index]); break;
            case Int16Array baa: writer.WriteNumberValue(baa.Values[index]); break;
            case Int32Array baa: writer.WriteNumberValue(baa.Values[index]); break;
            case Int64Array baa: writer.WriteNumberValue(baa.Values[index]); break;
            case UInt8Array baa: writer.WriteNumberValue(baa.Values[index]); break;
            case UInt16Array baa: writer.WriteNumberValue(baa.Values[index]); break;
            case UInt32Array baa: writer.WriteNumberValue(baa.Values[index]); break;
            case UInt64Array baa: writer.WriteNumberValue(baa.Values[index]); break;
            case FloatArray baa: writer.WriteNumberValue(baa.Values[index]); break;
            case DoubleArray baa: writer.WriteNumberValue(baa.Values[index]); break;
            case TimestampArray baa: WriteDateTime(baa.GetTimestampUnchecked(index)); break;
            case Date32Array baa: WriteDateTime(baa.GetDateTimeOffset(index) ?? DateTimeOffset.MinValue); break;
            case Date64Array baa: WriteDateTime(baa.GetDateTimeOffset(index) ?? DateTimeOffset.MinValue); break;
            case StringArray baa:
                if (baa.GetValueLength(index) == 0)
                {
                    writer.WriteStringValue(string.Empty);
                }
                else
                {
                    writer.WriteStringValue(baa.GetString(index));
                }
                break;
            case BinaryArray baa:
                if (BinaryBase64)
                {
                    writer.WriteBase64StringValue(baa.GetBytes(index));
                }
                else
                {
                    writer.WriteStartArray();
                    var bytes = baa.GetBytes(index);
                    foreach (var b in bytes)
                    {
                        writer.WriteNumberValue(b);
                    }

                    writer.WriteEndArray();
                }
                break;
            // An unhandled column type aborts the whole batch through the catch in ExecuteAsync.
            default: throw new System.FormatException($"Unsupported column <${field.Name}>");
        }
    }

    /// <summary>
    /// Serializes a single row from the RecordBatch into JSON, optionally filtering fields by name.
    /// </summary>
    private void Write(Utf8JsonWriter writer, RecordBatch recordBatch, int index)
    {
        // An empty or missing field list means every column is written; names are matched exactly
        // and unknown names are ignored.
        var names = new HashSet<string>(Config.Fields ?? Enumerable.Empty<string>());

        writer.WriteStartObject();
        for (var i = 0; i < recordBatch.ColumnCount; i++)
        {
            var field = recordBatch.Schema.GetFieldByIndex(i);
            var array = recordBatch.Column(i);

            if (names.Count == 0 || names.Contains(field.Name))
            {
                // A null cell is written as JSON null, or left out with IgnoreNulls.
                if (array.IsNull(index))
                {
                    if (!Config.IgnoreNulls)
                    {
                        writer.WriteNull(field.Name);
                    }

                    continue;
                }

                WriteField(writer, field, array, index);
            }
        }

        writer.WriteEndObject();
    }
}
