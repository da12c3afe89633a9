/*
 * Wraps the root expression of a tree; a visitor starts from here and reaches the nodes through
 * that root.
 */
namespace Pritador.ExpressionEngine.Syntax;

public class SyntaxTree
{
    public ExpressionSyntax Expression { get; set; }

    public SyntaxTree(ExpressionSyntax expression)
    {
        Expression = expression;
    }

    public void Accept(ExpressionSyntaxVisitor visitor)
    {
        visitor.Visit(this);
    }
}
