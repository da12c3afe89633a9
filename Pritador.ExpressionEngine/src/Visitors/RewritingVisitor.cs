/*
 * A base class for tree rewrites. It walks the syntax tree depth-first and replaces each child
 * node in place with whatever a derived visitor passed to Rewrite while visiting it, or keeps the
 * child when nothing was passed. Derived classes override Visit for the nodes they want to replace
 * and call Rewrite there.
 */
using Pritador.ExpressionEngine.Syntax;

namespace Pritador.ExpressionEngine.Visitors;

public abstract class RewritingVisitor : ExpressionSyntaxVisitor
{
    ExpressionSyntax RewriteResult { get; set; }

    /// <summary>
    /// A derived visitor calls this while visiting a node to name the node's replacement.
    /// </summary>
    protected void Rewrite(ExpressionSyntax syntax) => RewriteResult = syntax;

    ExpressionSyntax Fold(ExpressionSyntax syntax)
    {
        syntax.Accept(this);
        var result = RewriteResult;
        // Clearing the result ensures a replacement is not applied to the next node folded.
        RewriteResult = null;

        return result ?? syntax;
    }

    public override void Visit(CallExpressionSyntax syntax)
    {
        syntax.Expression = Fold(syntax.Expression);

        // Parameters are replaced in place, by position.
        for (var i = 0; i < syntax.ParameterCount; i++)
            syntax.Parameters[i] = Fold(syntax.Parameters[i]);
    }

    public override void Visit(PathExpressionSyntax syntax)
    {
        syntax.Expression = Fold(syntax.Expression);
        syntax.Identifier = syntax.Identifier;
    }

    public override void Visit(IndexExpressionSyntax syntax)
    {
        syntax.Expression = Fold(syntax.Expression);
        syntax.IndexExpression = Fold(syntax.IndexExpression);
    }


    public override void Visit(ArithmeticExpressionSyntax syntax)
    {
        VisitBinary(syntax);
    }

    public override void Visit(UnaryExpressionSyntax syntax)
    {
        syntax.Expression = Fold(syntax.Expression);
    }

    public override void Visit(SyntaxTree syntax)
    {
        syntax.Expression = Fold(syntax.Expression);
    }

    /// <summary>
    /// Virtual so that a derived class can handle every binary node in one place. The left side is
    /// folded before the right.
    /// </summary>
    protected virtual void VisitBinary(BinaryExpressionSyntax syntax)
    {
        syntax.Left = Fold(syntax.Left);
        syntax.Right = Fold(syntax.Right);
    }
}
