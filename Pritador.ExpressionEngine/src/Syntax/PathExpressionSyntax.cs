/*
 * A path node pairing a target expression with an identifier taken from it; the printer writes the
 * target first, then the identifier.
 */
namespace Pritador.ExpressionEngine.Syntax;

public class PathExpressionSyntax : ExpressionSyntax
{
    public ExpressionSyntax Expression { get; set; }
    public IdentifierExpressionSyntax Identifier { get; set; }

    public PathExpressionSyntax(ExpressionSyntax expr, IdentifierExpressionSyntax identifier)
    {
        Expression = expr;
        Identifier = identifier;
    }

    public override void Accept(ExpressionSyntaxVisitor visitor)
    {
        visitor.Visit(this);
    }
}
