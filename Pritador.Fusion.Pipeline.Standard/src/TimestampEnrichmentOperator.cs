/*
 * Stamps every row of an incoming batch with one shared arrival time taken from the injected
 * TimeProvider, adding it as a millisecond UTC timestamp column through the Enrich builder
 * extension. Options are read on each execution, so no initialization step is needed. If
 * enrichment fails, the original batch goes to Error; otherwise the enriched batch goes to
 * Success.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Adds a column holding the time the batch arrived (UTC, milliseconds) to every row of the batch.
/// </summary>
public class TimestampEnrichmentOperator(TimeProvider timeProvider) : BasePipelineOperator
{
    public static readonly string DefaultColumn = "Timestamp";

    public class Options
    {
        public string? Column { get; set; }
    }

    public enum Selector
    {
        Success,
        Error
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options = context.Configuration<Options>() ?? new Options();
        // A missing or whitespace name falls back to DefaultColumn.
        var column = string.IsNullOrWhiteSpace(options.Column) ? DefaultColumn : options.Column;
        // Taken once, before building, so all rows of the batch carry the same instant.
        var now = timeProvider.GetUtcNow();

        RecordBatch output;
        try
        {
            output = new RecordBatch.Builder()
                .Enrich(data, (column, count =>
                {
                    // The callback is given the row count and builds that many copies of the
                    // captured time, one per row.
                    var builder = new TimestampArray.Builder(new TimestampType(TimeUnit.Millisecond, TimeZoneInfo.Utc));
                    for (var i = 0; i < count; i++)
                    {
                        builder.Append(now);
                    }

                    return builder.Build();
                }))
                .Build();
        }
        catch (InvalidOperationException ex)
        {
            // The column already exists, or the batch has columns but no rows.
            context.Error(ex.Message);
            await context.EmitAsync(data, Selector.Error);
            return;
        }

        await context.EmitAsync(output, Selector.Success);
    }
}
