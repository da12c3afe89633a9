namespace Pritador.Fusion.Pipeline.Compiler.Ir;

/// <summary>
/// Runs the target operator; a non-negative selector runs it only for batches emitted with that
/// selector.
/// </summary>
public class Call(OperatorSymbol target, int selector) : Node
{
	public OperatorSymbol Target { get; } = target;
	public int Selector { get; } = selector;

	public override void Accept(NodeVisitor visitor) => visitor.Visit(this);
}
