/*
 * A leaf node carrying a numeric literal's value as a double; Accept sends it to the number
 * overload.
 */
using Pritador.ExpressionEngine.Compiler;

namespace Pritador.ExpressionEngine.Syntax;

public class NumberLiteralExpressionSyntax : ExpressionSyntax
{
    public double Value { get; }

    public NumberLiteralExpressionSyntax(double value)
    {
        Value = value;
    }

    public override void Accept(ExpressionSyntaxVisitor visitor)
    {
        visitor.Visit(this);
    }
}
