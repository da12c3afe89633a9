namespace Pritador.Fusion.Pipeline.Compiler.Ir;

/// <summary>
/// Creates and initializes one operator before any input reaches it.
/// </summary>
public class Init(OperatorSymbol @operator) : Node
{
	public OperatorSymbol Operator { get; } = @operator;

	public override void Accept(NodeVisitor visitor) => visitor.Visit(this);
}
