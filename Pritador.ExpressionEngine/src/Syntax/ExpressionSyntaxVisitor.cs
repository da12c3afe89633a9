/*
 * Double-dispatch target for syntax trees, with one Visit overload per node type. Every overload
 * does nothing by default, so a subclass handles only the nodes it needs and must recurse into
 * children itself.
 */
namespace Pritador.ExpressionEngine.Syntax;

public abstract class ExpressionSyntaxVisitor
{
    public virtual void Visit(SyntaxTree syntax) { }
    public virtual void Visit(CallExpressionSyntax syntax) { }
    public virtual void Visit(IdentifierExpressionSyntax syntax) { }
    public virtual void Visit(IndexExpressionSyntax syntax) { }
    public virtual void Visit(PathExpressionSyntax syntax) { }
    public virtual void Visit(StringLiteralExpressionSyntax syntax) { }
    public virtual void Visit(NumberLiteralExpressionSyntax syntax) { }
    public virtual void Visit(ArithmeticExpressionSyntax syntax) { } 
    public virtual void Visit(UnaryExpressionSyntax syntax) {}
}
