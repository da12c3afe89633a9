/*
 * An indexing node: Expression is the value being indexed and IndexExpression the index. The
 * printer writes the index before the target.
 */
namespace Pritador.ExpressionEngine.Syntax;

public class IndexExpressionSyntax : ExpressionSyntax
{
    public ExpressionSyntax Expression { get; set; }
    public ExpressionSyntax IndexExpression { get; set; }

    public IndexExpressionSyntax(ExpressionSyntax expr, ExpressionSyntax indexExpr)
    {
        Expression = expr;
        IndexExpression = indexExpr;
    }

    public override void Accept(ExpressionSyntaxVisitor visitor)
    {
        visitor.Visit(this);
    }
}
