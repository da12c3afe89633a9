using Apache.Arrow;

namespace Pritador.Fusion.Pipeline.Standard.Window;

/// <summary>
/// Appends rows in slices so no span holds more than SpanCount rows, emitting each span as soon as
/// it fills.
/// </summary>
public class AppendCountMode : AppendBase
{
    #region Data

    private readonly IEmitCondition _checkCountEmitCondition;
    private readonly ConcatOperator.Options _options;

    #endregion
    #region Constructor

    public AppendCountMode(ConcatOperator.Options options)
    {
        _options = options;
        _checkCountEmitCondition = new CheckForCountEmit(options);
    }

    #endregion

    protected override async Task AppendAsync(AppendContext context, RecordBatch data)
    {
        // Break the data we receive into as many records as needed to fill a span
        int rowsToAppend = data.Length;
        int rowsRecorded = 0;

        while (rowsToAppend > 0)
        {
            // Assumes RowCount is below SpanCount here; a zero or negative result would append
            // nothing and never end the loop.
            int spaceLeft = _options.SpanCount - context.State.RowCount;

            // Strictly greater, so a batch that exactly fills the span takes the emit branch.
            // Example: SpanCount 100, RowCount 60, 40 rows gives spaceLeft 40, so the span is
            // emitted.
            if (spaceLeft > rowsToAppend)
            {
                // All the remaining rows will be appended to the current span
                context.State.AppendData(context.PipelineContext, data, rowsRecorded, rowsToAppend);
                rowsToAppend = 0;
            }
            else
            {
                // Add enough rows to fill the span and then emit the span.
                context.State.AppendData(context.PipelineContext, data, rowsRecorded, spaceLeft);

                // Emit the span
                await EmitDataAsync(context);

                rowsRecorded += spaceLeft;
                rowsToAppend -= spaceLeft;
            }
        }

        // State is committed only after the whole batch, so a failure mid-loop commits nothing.
        await TryEmitAsync(context);

        await context.CommitStateAsync();
    }

    protected override bool CheckEmitConditions(ConcatOperator.State state)
    {
        // Check if the current span has enough rows to emit the span
        return _checkCountEmitCondition.Check(state);
    }
}
