/*
 * A leaf node naming an identifier; ToString returns the raw name, which the printer uses when it
 * writes call names.
 */
namespace Pritador.ExpressionEngine.Syntax;

public class IdentifierExpressionSyntax : ExpressionSyntax
{
    public string Value { get; }

    public IdentifierExpressionSyntax(string value)
    {
        Value = value;
    }

    public override void Accept(ExpressionSyntaxVisitor visitor)
    {
        visitor.Visit(this);
    }

    public override string ToString()
    {
        return Value;
    }
}
