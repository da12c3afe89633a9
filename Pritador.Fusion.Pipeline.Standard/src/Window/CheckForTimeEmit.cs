/*
 * Signals a window emit once SpanMilliseconds have passed since the state's last emit time; a span
 * of zero or less never emits.
 */
using System;

namespace Pritador.Fusion.Pipeline.Standard.Window;

public class CheckForTimeEmit : IEmitCondition
{
    private readonly int _spanMilliseconds;

    public CheckForTimeEmit(ConcatOperator.Options options)
    {
        _spanMilliseconds = options.SpanMilliseconds;
    }

    public bool Check(ConcatOperator.State state)
    {
        var elapsed = (DateTime.UtcNow - state.LastEmitTime).TotalMilliseconds;
        return _spanMilliseconds > 0 && elapsed >= _spanMilliseconds;
    }
}
