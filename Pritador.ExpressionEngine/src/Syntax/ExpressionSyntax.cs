/*
 * Root of every syntax node; Accept lets a visitor reach the overload for the node's concrete
 * type.
 */
namespace Pritador.ExpressionEngine.Syntax;

public abstract class ExpressionSyntax
{
    public abstract void Accept(ExpressionSyntaxVisitor visitor);
}
