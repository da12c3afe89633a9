/*
 * A node applying one unary operator to a single operand; the tree printer has no override for it,
 * so it prints nothing for these.
 */
namespace Pritador.ExpressionEngine.Syntax;

public class UnaryExpressionSyntax : ExpressionSyntax
{
    public UnaryOperator Operator { get; set; }
    public ExpressionSyntax Expression { get; set; }

    public UnaryExpressionSyntax(UnaryOperator op, ExpressionSyntax expr)
    {
        Operator = op;
        Expression = expr;
    }

    public override void Accept(ExpressionSyntaxVisitor visitor)
    {
        visitor.Visit(this);
    }
}
