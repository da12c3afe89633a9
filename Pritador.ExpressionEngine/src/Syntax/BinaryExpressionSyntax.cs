/*
 * Base for syntax nodes with two operands; it only stores Left and Right, and subclasses supply
 * the operator and Accept.
 */
namespace Pritador.ExpressionEngine.Syntax;

public abstract class BinaryExpressionSyntax : ExpressionSyntax
{
    public ExpressionSyntax Left { get; set; }
    public ExpressionSyntax Right { get; set; }

    protected BinaryExpressionSyntax(ExpressionSyntax left, ExpressionSyntax right)
    {
        Left = left;
        Right = right;
    }
}
