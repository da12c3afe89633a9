namespace Pritador.Fusion.Pipeline.Compiler.Ir;

/// <summary>
/// Routes what the target operator emits to every call in Expressions.
/// </summary>
public class Fanout(OperatorSymbol target, IList<Call> expressions) : Node
{
	public OperatorSymbol Target { get; } = target;
	public IList<Call> Expressions { get; } = expressions;

	public override void Accept(NodeVisitor visitor) => visitor.Visit(this);
}
