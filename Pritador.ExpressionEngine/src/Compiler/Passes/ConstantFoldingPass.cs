/*
 * Rewrites arithmetic and unary nodes whose operands are number literals into a single literal, in
 * place on the context's tree, without emitting code. The base visit runs before each check, so
 * nested constants such as 2 * (3 + 4) can reduce to 14. Nodes with any non-literal operand are
 * left unchanged.
 */
using Pritador.ExpressionEngine.Syntax;
using Pritador.ExpressionEngine.Visitors;

namespace Pritador.ExpressionEngine.Compiler.Passes;

public class ConstantFoldingPass : ExpressionCompilerPass
{
    /// <inheritdoc />
    public override void Execute(ExpressionCompilerContext context)
    {
        var visitor = new ConstantFoldingRewriter();
        context.Syntax.Accept(visitor);
    }
}

/// <summary>
/// Performs constant folding and reduction.
/// </summary>
internal class ConstantFoldingRewriter : RewritingVisitor
{
    /// <inheritdoc />
    public override void Visit(ArithmeticExpressionSyntax syntax)
    {
        // The base visit comes first, so a child can already be folded into a literal when this
        // node's operands are checked.
        base.Visit(syntax);

        VisitBinary(syntax, Fold);
    }

    /// <inheritdoc />
    public override void Visit(UnaryExpressionSyntax syntax)
    {
        base.Visit(syntax);
        
        // Only a literal operand folds; -5 becomes the literal -5, while -x stays a unary node.
        if (syntax.Expression is NumberLiteralExpressionSyntax n)
        {
            switch (syntax.Operator)
            {
                case UnaryOperator.Negative:
                    Rewrite(new NumberLiteralExpressionSyntax(-n.Value));
                    break;
                case UnaryOperator.Positive:
                    // Plus folds to a new literal with the same value, which removes the unary
                    // node.
                    Rewrite(new NumberLiteralExpressionSyntax(n.Value));
                    break;
            }
        }
    }

    /// <summary>
    /// Folding happens only when both sides are literals; 1 + x keeps its node.
    /// </summary>
    private void VisitBinary<T>(T syntax, RewriteFunction<T> fn) where T:BinaryExpressionSyntax
    {
        if (syntax.Left is NumberLiteralExpressionSyntax lhs)
        {
            if (syntax.Right is NumberLiteralExpressionSyntax rhs)
            {
                var rewrite = fn.Invoke(syntax, lhs.Value, rhs.Value);
                Rewrite(rewrite);
            }
        }
    }

    /// <summary>
    /// The result uses double arithmetic, so a zero divisor does not throw: 1 / 0 gives positive
    /// infinity, and 5 % 0 gives NaN.
    /// </summary>
    private ExpressionSyntax Fold(ArithmeticExpressionSyntax syntax, double lhs, double rhs)
    {
        switch (syntax.Operator)
        {
            case ArithmeticOperator.Add:
                return new NumberLiteralExpressionSyntax(lhs + rhs);

            case ArithmeticOperator.Subtract:
                return new NumberLiteralExpressionSyntax(lhs - rhs);

            case ArithmeticOperator.Multiply:
                return new NumberLiteralExpressionSyntax(lhs * rhs);

            case ArithmeticOperator.Divide:
                return new NumberLiteralExpressionSyntax(lhs / rhs);

            case ArithmeticOperator.Power:
                return new NumberLiteralExpressionSyntax(Math.Pow(lhs, rhs));

            case ArithmeticOperator.Modulus:
                return new NumberLiteralExpressionSyntax(lhs % rhs);
            
            // An operator outside the six handled cases throws a plain Exception.
            default:
                throw new Exception();
        }
    }

    /// <summary>
    /// This lets VisitBinary take a fold function typed to the concrete binary node.
    /// </summary>
    private delegate ExpressionSyntax RewriteFunction<T>(T syntax, double lhs, double rhs);
}
