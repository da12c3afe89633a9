/*
 * A call node holding the function name, the expression the call applies to, and an argument list,
 * with helpers that count a null or empty list as zero arguments.
 */
namespace Pritador.ExpressionEngine.Syntax;

public class CallExpressionSyntax : ExpressionSyntax
{
    public IdentifierExpressionSyntax FunctionName { get; set; }
    public ExpressionSyntax Expression { get; set; }
    public IList<ExpressionSyntax> Parameters { get; set; }
    public bool HasParameters { get => Parameters != null && Parameters.Any(); }
    public int ParameterCount { get => HasParameters ? Parameters.Count() : 0; }

    public CallExpressionSyntax(
        IdentifierExpressionSyntax functionName,
        ExpressionSyntax expression,
        IEnumerable<ExpressionSyntax> parameters)
    {
        FunctionName = functionName ?? throw new ArgumentNullException(nameof(functionName));
        Expression = expression ?? throw new ArgumentNullException(nameof(expression));
        // parameters has no null check of its own, so ToList throws ArgumentNullException on null;
        // otherwise ToList copies the sequence, so later changes to the caller's collection don't
        // show here.
        Parameters = parameters.ToList();
    }

    public override void Accept(ExpressionSyntaxVisitor visitor)
    {
        visitor.Visit(this);
    }
}
