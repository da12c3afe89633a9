/*
 * Turns one JSON document held in a string or binary column into a new record batch, with one
 * output column per configured mapping. ExecuteAsync reads the options on each call and checks
 * them and the source column. It routes each failure to a non-success selector with a null batch.
 * Parse builds one typed Arrow builder per mapping, runs that mapping's JSONata query against the
 * document, and hands the result to ProcessToken, which recurses through arrays to fill the
 * builder. Columns of unequal length are padded with nulls before the batch is built.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Jsonata.Net.Native;
using Jsonata.Net.Native.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Pipeline Operator that extracts and transforms JSON values from a source column using JSONata queries.
/// </summary>
public class JsonParseOperator : BasePipelineOperator
{
    /// <summary>
    /// One output column: Query is a JSONata expression evaluated against the whole document,
    /// DataType picks the element type in CreateColumnBuilder, and IsArray makes each row a list of
    /// that type.
    /// </summary>
    public class ColumnMap
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Query { get; set; }
        public string? DataType { get; set; }
        public bool IsArray { get; set; }
    }

    public class Options
    {
        public string? SourceColumn { get; set; }
        public List<ColumnMap>? Columns { get; set; }
    }

    public enum Selector
    {
        Success = 0,
        JsonColumnNotFound = 1,
        JsonColumnNotString = 2,
        JsonParseError = 3,
    }

    private static IArrowArrayBuilder CreateColumnBuilder(ColumnMap map)
    {
        // Only "string", "number" and "boolean" are accepted. Any other value throws
        // ArgumentException, which Parse does not catch, so ExecuteAsync reports it as an
        // unexpected error under JsonParseError.
        IArrowType baseType = map.DataType switch
        {
            "string" => StringType.Default,
            "number" => DoubleType.Default,
            "boolean" => BooleanType.Default,
            _ => throw new ArgumentException()
        };

        if (map.IsArray)
        {
            // The list builder's value builder has the base type, and ProcessToken writes the list
            // elements through ValueBuilder.
            var arrayType = new ListArray.Builder(baseType);

            return arrayType;
        }

        return baseType.BuilderOf();
    }

    /// <summary>
    /// Executes the pipeline operation, extracting and interpreting JSON stored in a source string column.
    /// Applies JSONata queries defined in the column mapping configuration.
    /// </summary>
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options = context.Configuration<Options>();

        // An empty mapping list is not an error: it warns and emits a null batch on Success.
        if (!options.Columns!.Any())
        {
            context.Warning("No column mappings are defined");
            await context.EmitAsync(null, Selector.Success);
            return;
        }

        // A blank data type is reported under JsonColumnNotFound, the same selector used for a
        // missing source column.
        if (options.Columns!.Any(x => string.IsNullOrWhiteSpace(x.DataType)))
        {
            context.Error("One or more columns are incorrectly configured. Ensure all columns have a name and data type.");
            await context.EmitAsync(null, Selector.JsonColumnNotFound);
            return;
        }

        if (string.IsNullOrEmpty(options.SourceColumn))
        {
            await context.EmitAsync(null, Selector.JsonColumnNotFound);
            context.Error("A source column is required.");
            return;
        }

        if (data.IsEmpty())
        {
            await context.EmitAsync(null, Selector.JsonColumnNotFound);
            context.Error(PipelineConstants.EmptyDatasetMessage);
            return;
        }

        if (!data.Schema.Fields.TryGetValue(options.SourceColumn!, out var sourceField))
        {
            await context.EmitAsync(null, Selector.JsonColumnNotFound);
            context.Warning($"Source column '{options.SourceColumn}' was not found in dataset.");
            return;
        }

        // The schema type is checked first, so a column of any other type yields
        // JsonColumnNotString without its data being read.
        if (sourceField.DataType.TypeId is not ArrowTypeId.Binary and not ArrowTypeId.String)
        {
            await context.EmitAsync(null, Selector.JsonColumnNotString);
            return;
        }

        // Cast to BinaryArray (both String and Binary backings)
        if (data.Column(options.SourceColumn!) is not BinaryArray sourceArray)
        {
            await context.EmitAsync(null, Selector.JsonColumnNotString);
            return;
        }

        try
        {
            // Only the first row of the source column is read and decoded as UTF-8. The whole
            // output batch comes from that single document, however many rows the input has.
            var outputRecordBatch = Parse(Encoding.UTF8.GetString(sourceArray.GetBytes(0)), options.Columns!);
            await context.EmitAsync(outputRecordBatch, Selector.Success);
        }
        catch (ApiException e)
        {
            context.Error(e, e.Message);
            await context.EmitAsync(null, Selector.JsonParseError);
        }
        catch (Exception e)
        {
            context.Error(e, "Unexpected error parsing JSON");
            await context.EmitAsync(null, Selector.JsonParseError);
        }
    }

    /// <summary>
    /// Parses a JSON string into an Apache.Arrow RecordBatch based on the provided JSONata column mapping definitions.
    /// Produces typed builders and enforces consistent column lengths during construction.
    /// </summary>
    public static RecordBatch Parse(string input, ICollection<ColumnMap> columns)
    {
        var recordBatchBuilder = new RecordBatch.Builder();

        // ToArray creates every builder up front, so an unknown data type throws here, before any
        // query runs and outside the per-column catch below.
        var columnBuilders = columns
            .Select(x => (column: x, builder: CreateColumnBuilder(x)))
            .ToArray();

        RecordBatch CreateRecordBatchAndEnsureColumnsAreEqualSize()
        {
            // Each query can yield a different number of values, so shorter columns are padded
            // with trailing nulls to the longest. For example, if one mapping yields 3 values and
            // another yields 1, the second gets 2 nulls.
            var maxRowCount = columnBuilders.Max(x => x.builder.Length);

            foreach (var (column, builder) in columnBuilders)
            {
                while (builder is not null && builder.Length < maxRowCount)
                {
                    builder.AppendNull();
                }

                var array = builder.Build();
                // A column is marked nullable only when it ends up holding at least one null.
                _ = recordBatchBuilder.Append(column.Name!, array.NullCount > 0, array);
            }

            return recordBatchBuilder.Build();
        }

        foreach (var (column, builder) in columnBuilders)
        {
            try
            {
                // The query runs against the full input text and its result is re-parsed into a
                // JToken. A failure in either step is wrapped into an ApiException with code 00004
                // naming the mapping, which ExecuteAsync emits under JsonParseError.
                var token = JToken.Parse(new JsonataQuery(column.Query).Eval(input), null);
                ProcessToken(builder, token);
            }
            catch (Exception ex)
            {
                throw new ApiExceptionBuilder()
                    .Code("00004")
                    .Message($"Failed to evaluate column mapping <{column.Name}>. The mapping query failed, or the data type may not be supported: {ex.Message}")
                    .Build();
            }
        }

        return CreateRecordBatchAndEnsureColumnsAreEqualSize();
    }

    /// <summary>
    /// Converts a JToken result (from JSONata evaluation) into a typed Arrow array builder.
    /// Supports scalar and list values, with type checking and fallback handling.
    /// </summary>
    #pragma warning disable S3776 // Complexity is acceptably high here
    internal static void ProcessToken(IArrowArrayBuilder builder, JToken token)
    {
        // A JSON null becomes one null row, or one null element when called with a list's value
        // builder.
        if (token.Type == JTokenType.Null)
        {
            builder.AppendNull();
            return;
        }

        if (token is JArray jArray)
        {
            // Each element of the array opens a new list entry and is written into the value
            // builder. A result such as [[1,2],[3]] gives two lists, [1,2] and [3], while a flat
            // [1,2,3] gives three one-element lists.
            if (builder is ListArray.Builder asListBuilder)
            {
                for (int i = 0; i < jArray.Count; i++)
                {
                    asListBuilder.Append();
                    ProcessToken(asListBuilder.ValueBuilder, jArray.ChildrenTokens[i]);
                }

                return;
            }

            // Without a list builder the array is flattened: each element, and each element of any
            // nested array, becomes its own row.
            for (int i = 0; i < jArray.Count; i++)
            {
                ProcessToken(builder, jArray.ChildrenTokens[i]);
            }

            return;
        }

        // Only scalars reach here. A list builder given a scalar matches no case and falls through
        // to the NotSupportedException below.
        switch (builder)
        {
            case BooleanArray.Builder baBuilder:
            {
                // Text that does not parse as a boolean is stored as null rather than failing.
                if (bool.TryParse(token.ToFlatString(), out var value))
                {
                    baBuilder.Append(value);
                    return;
                }
                baBuilder.AppendNull();
                return;
            }
            case DoubleArray.Builder baBuilder:
            {
                // JSON numbers use a dot whatever the host culture, so they parse invariantly.
                if (double.TryParse(token.ToFlatString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var value))
                {
                    baBuilder.Append(value);
                    return;
                }
                baBuilder.AppendNull();
                return;
            }
            case StringArray.Builder baBuilder:
                // A JSON string is decoded, so its quotes and escapes are removed.
                baBuilder.Append(token.Type == JTokenType.String
                    ? System.Text.Json.JsonSerializer.Deserialize<string>(token.ToFlatString())
                    : token.ToFlatString());
                return;
        }

        throw new NotSupportedException($"Type '{token.Type}' is not supported");
    }
}
