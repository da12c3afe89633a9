namespace Pritador.Fusion.Pipeline.Compiler.Ir;

/// <summary>
/// An instruction of the intermediate representation; Accept hands the node to the visitor
/// overload for its own type.
/// </summary>
public abstract class Node
{
	public abstract void Accept(NodeVisitor visitor);
}
