namespace Pritador.Fusion.Pipeline.Compiler.Ir;

/// <summary>
/// The compiled pipeline: a named block of instructions whose entry is the module symbol's operator.
/// </summary>
public class Module(string name, BasicBlock instructions, ModuleSymbol symbol) : Node
{
	public string Name { get; } = name;
	public BasicBlock Instructions { get; } = instructions;
	public ModuleSymbol Symbol { get; } = symbol;

	public override void Accept(NodeVisitor visitor) => visitor.Visit(this);
}
