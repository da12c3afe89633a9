using Apache.Arrow;

namespace Pritador.Fusion.Pipeline.Standard.Window;

/// <summary>
/// Rows are never split; a span grows without limit until the time condition is met.
/// </summary>
public class AppendTimeMode : AppendBase
{
    #region Data

    private readonly IEmitCondition _timeEmitCondition;

    #endregion
    #region Constructor

    public AppendTimeMode(ConcatOperator.Options options)
    {
        _timeEmitCondition = new CheckForTimeEmit(options);
    }

    #endregion

    protected override async Task AppendAsync(AppendContext context, RecordBatch data)
    {
        // Check if we can emit
        await TryEmitAsync(context);

        // Append the data
        context.State.AppendData(context.PipelineContext, data, 0, data.Length);

        // Check again
        await TryEmitAsync(context);
    }

    protected override bool CheckEmitConditions(ConcatOperator.State state)
    {
        // Check if enough time has passed to emit the span
        return _timeEmitCondition.Check(state);
    }
}
