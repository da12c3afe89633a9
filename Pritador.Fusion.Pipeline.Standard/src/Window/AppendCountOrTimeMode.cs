using Apache.Arrow;

namespace Pritador.Fusion.Pipeline.Standard.Window;

/// <summary>
/// A span is emitted when it reaches SpanCount rows or when its time condition is met, whichever
/// comes first.
/// </summary>
public class AppendCountOrTimeMode : AppendBase
{
    #region Data

    private readonly IEmitCondition _countEmitCondition;
    private readonly ConcatOperator.Options _options;
    private readonly IEmitCondition _timeEmitCondition;

    #endregion
    #region Constructor

    public AppendCountOrTimeMode(ConcatOperator.Options options)
    {
        _options = options;
        _countEmitCondition = new CheckForCountEmit(options);
        _timeEmitCondition = new CheckForTimeEmit(options);
    }

    #endregion

    protected override async Task AppendAsync(AppendContext context, RecordBatch data)
    {
        // Check if we can emit
        await TryEmitAsync(context);

        // Break the data we receive into as many records as needed to fill a span
        int rowsToAppend = data.Length;
        int rowsRecorded = 0;

        while (rowsToAppend > 0)
        {
            // Example: SpanCount 100, RowCount 30, 250 incoming rows gives slices of 70, 100 and
            // 80; two spans are emitted and 80 rows stay.
            int spaceLeft = _options.SpanCount - context.State.RowCount;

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

        // Catches a time condition met while the batch was being appended.
        await TryEmitAsync(context);
    }

    protected override bool CheckEmitConditions(ConcatOperator.State state)
    {
        // Check if the current span has enough rows or if enough time has passed to emit the span
        return _countEmitCondition.Check(state) || _timeEmitCondition.Check(state);
    }
}
