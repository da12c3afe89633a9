/*
 * A binary node applying one arithmetic operator to a left and a right operand; Accept dispatches
 * to the visitor's arithmetic overload.
 */
namespace Pritador.ExpressionEngine.Syntax;

public class ArithmeticExpressionSyntax : BinaryExpressionSyntax
{
    public ArithmeticOperator Operator { get; set; }

    public ArithmeticExpressionSyntax(ArithmeticOperator op, ExpressionSyntax left, ExpressionSyntax right) :
        base(left, right)
    {
        Operator = op;
    }

    public override void Accept(ExpressionSyntaxVisitor visitor)
    {
        visitor.Visit(this);
    }
}
