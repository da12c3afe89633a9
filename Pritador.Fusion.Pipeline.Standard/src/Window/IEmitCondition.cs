namespace Pritador.Fusion.Pipeline.Standard.Window;

/// <summary>
/// Tells whether the window held in the state is ready to be emitted.
/// </summary>
public interface IEmitCondition
{
    bool Check(ConcatOperator.State state);
}
