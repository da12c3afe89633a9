/*
 * A leaf node for a string literal; a null value is stored as an empty string, so Value is never
 * null.
 */
using Pritador.ExpressionEngine.Compiler;

namespace Pritador.ExpressionEngine.Syntax;

public class StringLiteralExpressionSyntax : ExpressionSyntax
{
    public string Value { get; }

    public StringLiteralExpressionSyntax(string value)
    {
        Value = value ?? string.Empty;
    }
    
    public override void Accept(ExpressionSyntaxVisitor visitor)
    {
        visitor.Visit(this);
    }
}
