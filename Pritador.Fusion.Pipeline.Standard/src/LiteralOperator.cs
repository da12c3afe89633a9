using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Pipeline Operator that enriches incoming RecordBatch data with additional literal (constant) column values.
/// </summary>
public class LiteralOperator : BasePipelineOperator
{
    public class Options
    {
        public IEnumerable<Column>? Columns { get; set; }
    }

    public class Column
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
        public Apache.Arrow.Types.ArrowTypeId ArrowTypeId { get; set; }
    }

    public enum Selector
    {
        Success = 0,
    }

    private (string name, RecordBatchBuilderExtensions.ArrayGenerator generator)[] _generators = null!;

    /// <summary>
    /// Initializes the operator by parsing configuration and building column generators for each literal column.
    /// Ensures that all column names are unique.
    /// </summary>
    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        var options = context.Configuration<Options>();
        var columns = options.Columns!;

        // Duplicate names are counted including null names; a duplicate logs a fatal error but
        // generators are still built.
        if (columns!.Select(x => x.Name).Count() != columns.Select(x => x.Name).Distinct().Count())
        {
            context.FatalError("Duplicate column names");
        }

        // Generators are built once here and reused for every batch.
        _generators = columns
            .Select(c => (c.Name!, generator: GetColumnGenerator(c)))
            .ToArray();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Appends new columns with literal constant values to each RecordBatch processed through the pipeline.
    /// Emits the enriched record batches downstream.
    /// </summary>
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var recordBatchBuilder = new RecordBatch.Builder();

        try
        {
            var outputRecordBatch = recordBatchBuilder
                .Enrich(data, _generators)
                .Build();

            await context.EmitAsync(outputRecordBatch, Selector.Success);
        }
        catch (InvalidOperationException e)
        {
            // Invalid-operation failures log an error and emit nothing for this batch.
            context.Error(e.Message);
        }
        catch (Exception e) when (e is FormatException or ArgumentOutOfRangeException)
        {
            // A value that cannot be converted to its column type fails for every batch, so it is
            // treated as fatal.
            context.FatalError("Failed to convert column value to specified data type");
        }
        catch (Exception e)
        {
            context.FatalError("Unexpected error: {0}", e.Message);
        }
    }

    /// <summary>
    /// Creates a delegate that generates an Arrow-typed array filled entirely with the configured literal value.
    /// </summary>
    internal static RecordBatchBuilderExtensions.ArrayGenerator GetColumnGenerator(Column column)
    {
        // The value is converted on every call, once per batch, with the count of rows in that
        // batch.
        return count => column.Value.ToArrowArray(column.ArrowTypeId, count);
    }
}
