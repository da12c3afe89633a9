/*
 * Turns the selected columns of a batch into list columns, after checking that every source name
 * is present and exists in the batch. When no mappings are configured, each schema column is
 * mapped to itself, so the whole batch is converted. If a check fails, the input goes unchanged to
 * Error; otherwise the rebuilt batch goes to Success.
 */
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Collects the values of each configured column (every column when none is configured) into one
/// list, giving a batch of a single row of list columns; the inverse of the to-column operator.
/// </summary>
public class ToArrayOperator : BasePipelineOperator
{
    public class ColumnMapping
    {
        public string? SourceColumn { get; set; }
        public string? DestinationColumn { get; set; }
    }

    public class Options
    {
        public ColumnMapping[]? Columns { get; set; }
    }

    public enum Selector
    {
        Success,
        Error
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options = context.Configuration<Options>() ?? new Options();

        // A null or empty Columns array means every column, in schema order, keeping its own name.
        var columns = options.Columns is { Length: > 0 }
            ? options.Columns
            : data.Schema.FieldsList.Select(x => new ColumnMapping { SourceColumn = x.Name }).ToArray();

        // Checked before the missing-column lookup below, which would otherwise receive null
        // names.
        if (columns.Any(x => string.IsNullOrEmpty(x.SourceColumn)))
        {
            context.Error("One or more source columns names are missing and are required.");
            await context.EmitAsync(data, Selector.Error);
            return;
        }

        if (data.IsMissingColumns(columns.Select(x => x.SourceColumn!), out var message))
        {
            context.Error(message!);
            await context.EmitAsync(data, Selector.Error);
            return;
        }

        var builder = new RecordBatch.Builder();

        foreach (var column in columns)
        {
            // DestinationColumn renames the output: for example, SourceColumn Price with
            // DestinationColumn Prices gives a list column named Prices, while an empty
            // destination keeps the name Price.
            var name = string.IsNullOrWhiteSpace(column.DestinationColumn) ? column.SourceColumn! : column.DestinationColumn;
            // The list columns are added as non-nullable fields.
            builder.Append(name, false, data.Column(column.SourceColumn).ToListArray());
        }

        await context.EmitAsync(builder.Build(), Selector.Success);
    }
}
