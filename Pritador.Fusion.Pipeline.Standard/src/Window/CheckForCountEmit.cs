/*
 * Signals a window emit once the buffered row count reaches SpanCount; a SpanCount of zero or less
 * disables it.
 */
namespace Pritador.Fusion.Pipeline.Standard.Window;

public class CheckForCountEmit : IEmitCondition
{
    private readonly int _spanCount;

    public CheckForCountEmit(ConcatOperator.Options options)
    {
        _spanCount = options.SpanCount;
    }

    public bool Check(ConcatOperator.State state)
    {
        if (_spanCount <= 0) return false;

        return state.RowCount >= _spanCount;
    }
}
