/*
 * Backs two virtual CSV commands: one guesses a column schema from sample CSV text, and the other
 * parses CSV text into an Arrow batch. Schema guessing reads the first record as headers, collects
 * the remaining raw records, and picks each column's type by trying to parse its non-blank values.
 * Parsing delegates to FromCsvOperator with options copied from the request, gathers its alerts as
 * messages, and returns the batch serialized in the Arrow file format as a base64 string. Failures
 * during reading or parsing are reported in the response rather than thrown.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Apache.Arrow.Ipc;
using CsvHelper;
using CsvHelper.Configuration;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Apache.Arrow.Types;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Standard.ResourceHandlers.VirtualCommands;

public static class CsvParseCommands
{
    /// <summary>
    /// Request and response types for the csvParse/parse command. Their JSON property names fix the
    /// wire format.
    /// </summary>
    public class ParseCommand
    {
        public class Request
        {
            [JsonPropertyName("csvData")]
            public string CsvData { get; set; }
            [JsonPropertyName("separatorCharacter")]
            public string SeparatorCharacter { get; set; }
            [JsonPropertyName("columns")]
            public FromCsvOperator.Column[]? Columns { get; set; }
            [JsonPropertyName("hasHeaders")]
            public bool HasHeaders { get; set; }
            [JsonPropertyName("useHeaderColumnNames")]
            public bool UseHeaderColumnNames { get; set; }
        }

        public class Response
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }
            /// <summary>
            /// Holds the operator's alerts of every level, so it can be non-empty even when Success
            /// is true.
            /// </summary>
            [JsonPropertyName("errorMessages")]
            public ICollection<Message> ErrorMessages { get; set; }
            /// <summary>
            /// Base64 of an Arrow IPC file holding the parsed batch, or null when parsing failed.
            /// </summary>
            [JsonPropertyName("resultData")]
            public string? ResultData { get; set; }
        }
    }

    /// <summary>
    /// Request and response types for the csvParse/getSchema command.
    /// </summary>
    public class GetSchemaCommand
    {
        public class Request
        {
            [JsonPropertyName("csvData")]
            public string CsvData { get; set; }
            [JsonPropertyName("separatorCharacter")]
            public string SeparatorCharacter { get; set; }
        }

        public class Response
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }
            [JsonPropertyName("errorMessage")]
            public Message? ErrorMessage { get; set; }
            /// <summary>
            /// Starts empty, so a failed response serializes an empty array rather than null.
            /// </summary>
            [JsonPropertyName("columnHeaders")]
            public ColumnInfo[] ColumnHeaders { get; set; } = Array.Empty<ColumnInfo>();

            public class ColumnInfo
            {
                [JsonPropertyName("title")]
                public string Title { get; set; }
                [JsonPropertyName("dataType")]
                public ArrowTypeId DataType { get; set; }
                [JsonPropertyName("nullable")]
                public bool Nullable { get; set; }

                public ColumnInfo()
                {
                }

                public ColumnInfo(string title, ArrowTypeId dataType, bool nullable)
                {
                    Title = title;
                    DataType = dataType;
                    Nullable = nullable;
                }
            }
        }
    }

    public class Message
    {
        [JsonPropertyName("level")]
        public PipelineAlertSeverity Level { get; set; }
        [JsonPropertyName("message")]
        public string MessageText { get; set; }

        public Message()
        {
        }

        public Message(PipelineAlertSeverity level, string messageText)
        {
            Level = level;
            MessageText = messageText;
        }
    }

    /// <summary>
    /// Reads with the invariant culture, with comments off and a header row expected.
    /// </summary>
    public static Task<GetSchemaCommand.Response> GetCsvSchemaAsync(IResourceCommandContext ctx, GetSchemaCommand.Request request, CancellationToken token)
    {
        var options = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            AllowComments = false,
            Delimiter = request.SeparatorCharacter,
            HasHeaderRecord = true
        };

        // An empty separator is rejected before the CSV data is touched.
        if (string.IsNullOrEmpty(request.SeparatorCharacter))
        {
            return Task.FromResult(new GetSchemaCommand.Response()
            {
                Success = false,
                ErrorMessage = new Message(PipelineAlertSeverity.Error, "Separator character must be set.")
            });
        }

        try
        {
            var rowValues = new List<string[]>();
            var headers = Array.Empty<string>();

            using var reader = new StringReader(request.CsvData);
            using var csv = new CsvReader(reader, options, false);

            // The first Read loads the first record, which ReadHeader then takes as the header
            // row. A false result ends with an error response.
            csv.Read();

            if (!csv.ReadHeader())
            {
                return Task.FromResult(new GetSchemaCommand.Response()
                {
                    Success = false,
                    ErrorMessage = new Message(PipelineAlertSeverity.Error, "Unable to read csv data.")
                });
            }

            // Raw parser records are collected, so each row keeps every field as text, whatever
            // the header count.
            headers = csv.Context.Reader.HeaderRecord ?? Array.Empty<string>();

            // get data
            while (csv.Read())
            {
                if (csv.Context.Parser.Record is not null)
                {
                    rowValues.Add(csv.Context.Parser.Record);
                }
            }


            // headers.Length = number of columns (should be number of values per line, skip the rest)

            return Task.FromResult(new GetSchemaCommand.Response()
            {
                Success = true,
                ColumnHeaders = GetColumnInfo(headers, rowValues).ToArray()
            });
        }
        catch (Exception e)
        {
            // Any exception from reading or type inference becomes a failed response carrying the
            // exception message.
            return Task.FromResult(new GetSchemaCommand.Response()
            {
                Success = false,
                ErrorMessage = new Message(PipelineAlertSeverity.Error, e.Message)
            });
        }
    }

    /// <summary>
    /// Decides each header column's type in a fixed order: Int64 if every non-blank value parses as
    /// long, else Double, else Boolean, else String. For the values "1", "2.5" and "", the long
    /// test fails on "2.5" and the double test passes, which gives Double. A column with only blank
    /// values falls through to String. Nullability asks FromCsvOperator.IsNullValueTest about every
    /// value, blanks included, for the chosen type.
    /// </summary>
    private static IEnumerable<GetSchemaCommand.Response.ColumnInfo> GetColumnInfo(string[] headers, ICollection<string[]> data)
    {
        for (var headerIdx = 0; headerIdx < headers.Length; headerIdx++)
        {
            var header = headers[headerIdx];
            // Values are picked from each row by the header's position. The query is lazy and runs
            // again for each test below.
            var values = data.Select(x => x[headerIdx]);
            var anyEmptyValues = values.Any(x => string.IsNullOrWhiteSpace(x));
            var nonEmpty = values.Where(x => !string.IsNullOrWhiteSpace(x));

            var isInteger = nonEmpty.Any() && nonEmpty.Select(x => long.TryParse(x, out _)).All(x => x);
            var isDecimal = nonEmpty.Any() && nonEmpty.Select(x => double.TryParse(x, out _)).All(x => x);
            var isBool = nonEmpty.Any() && nonEmpty.Select(x => bool.TryParse(x, out _)).All(x => x);


            if (isInteger)
            {
                yield return new GetSchemaCommand.Response.ColumnInfo(
                    header,
                    ArrowTypeId.Int64,
                    nullable: IsNullable(ArrowTypeId.Int64)
                    );
            }
            else if (isDecimal)
            {
                yield return new GetSchemaCommand.Response.ColumnInfo(
                    header,
                    ArrowTypeId.Double,
                    nullable: IsNullable(ArrowTypeId.Double)
                    );
            }
            else if (isBool)
            {
                yield return new GetSchemaCommand.Response.ColumnInfo(
                    header,
                    ArrowTypeId.Boolean,
                    nullable: IsNullable(ArrowTypeId.Boolean)
                    );
            }
            else // default to string
            {
                yield return new GetSchemaCommand.Response.ColumnInfo(
                    header,
                    ArrowTypeId.String,
                    nullable: IsNullable(ArrowTypeId.String)
                    );
            }

            bool IsNullable(ArrowTypeId dataType)
            {
                return values.Any(x => FromCsvOperator.IsNullValueTest(dataType, x));
            }
        }
    }

    /// <summary>
    /// Maps the request onto FromCsvOperator options and parses the whole CSV string with them,
    /// collecting each alert the operator raises.
    /// </summary>
    public static async Task<ParseCommand.Response> ParseCsvDataAsync(IResourceCommandContext ctx, ParseCommand.Request request, CancellationToken token)
    {
        FromCsvOperator.Options options = new FromCsvOperator.Options
        {
            Columns = request.Columns,
            HasHeaders = request.HasHeaders,
            SeparatorCharacter = request.SeparatorCharacter,
            UseHeaderColumnNames = request.UseHeaderColumnNames
        };

        List<Message> messages = new List<Message>();
        Apache.Arrow.RecordBatch? result = null;

        try
        {
            using StringReader reader = new StringReader(request.CsvData);

            result = await FromCsvOperator.ParseAsync(options, reader, alert: (level, message) =>
            {
                messages.Add(new Message(level, message));
            }, token: token);
        }
        catch (Exception e)
        {
            // The exception is logged in full, while the response gets only a generic error
            // message and no data.
            ctx.Logger.LogError(e, "Got error while parsing CSV data.");
            messages.Add(new Message(PipelineAlertSeverity.Error, "Unable to parse CSV."));
        }

        string? resultData = null;

        if (result is not null)
        {
            // The stream is disposed when the if block ends, after the writer block has finished
            // with it.
            MemoryStream memoryStream = new MemoryStream();
            await using var _ = memoryStream;

            using (ArrowFileWriter writer = new ArrowFileWriter(memoryStream, result.Schema))
            {
                await writer.WriteRecordBatchAsync(result, token);
                await writer.WriteEndAsync(token);

                // The bytes are taken only after WriteEndAsync, so the encoded data includes the
                // file footer.
                resultData = Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        // Success means only that a batch was produced and encoded; error messages may still be
        // present.
        return new ParseCommand.Response()
        {
            Success = resultData != null,
            ErrorMessages = messages,
            ResultData = resultData
        };
    }
}
