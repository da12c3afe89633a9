/*
 * Produces one output record batch from the configured columns of each input batch, visiting each
 * column with a SumVisitor. SumOptions carries the column names, and InitializeAsync rejects a
 * missing or empty list.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class SumOptions
{
    public IEnumerable<string> Columns { get; set; }
}

public class SumOperator : BasePipelineOperator
{
    public enum Selector
    {
        Success,
        InvalidConfiguration
    }

    private SumOptions _options;

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<SumOptions>();

        if (_options.Columns == null || !_options.Columns.Any())
        {
            context.FatalError("Columns are required.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// All visitors share one builder, so the single batch emitted on Success combines every column
    /// in the order Columns lists them. A duplicated name is visited twice.
    /// </summary>
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch recordBatch, CancellationToken cancellationToken)
    {
        var builder = new RecordBatch.Builder();

        foreach (var column in _options.Columns)
        {
            // If any configured column is absent from the schema, null is emitted on
            // InvalidConfiguration and the partly filled builder is discarded. Nothing is emitted
            // on Success in that case, even for columns that were already visited.
            if (!recordBatch.Schema.Fields.ContainsKey(column))
            {
                await context.EmitAsync(null, Selector.InvalidConfiguration);
                return;
            }

            var visitor = new SumVisitor(column, builder);
            recordBatch.Column(column).Accept(visitor);
        }

        await context.EmitAsync(builder.Build(), Selector.Success);
    }
}
