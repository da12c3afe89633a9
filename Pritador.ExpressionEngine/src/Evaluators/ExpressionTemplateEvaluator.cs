/*
 * Runs an expression template and turns its failures into ExpressionRuntimeException, so callers
 * see a single exception type.
 */
using Pritador.ExpressionEngine.Evaluators;
using Pritador.ExpressionEngine.Runtime;

namespace Pritador.ExpressionEngine.Evaluators;

public class ExpressionTemplateEvaluator : IExpressionTemplateEvaluator
{
    public ExpressionEnvironment Environment { get; }
    public ExpressionTemplate Template { get; }

    internal ExpressionTemplateEvaluator(ExpressionTemplate template, ExpressionEnvironment? env)
    {
        Template = template ?? throw new ArgumentNullException(nameof(template));
        // A null environment falls back to ExpressionEnvironment.Empty, so Environment is never
        // null.
        Environment = env ?? ExpressionEnvironment.Empty;
    }

    public async ValueTask<ExpressionTemplateResult> EvaluateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await Template.ApplyAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            // Lookup and range errors from runtime helpers, such as a missing column name or a bad
            // substring position, are rewrapped and keep their original message.
            throw new ExpressionRuntimeException(ex.Message, ex);
        }
        catch(ExpressionRuntimeException)
        {
            // This catch must stay ahead of the general catch. Otherwise engine errors would be
            // rewrapped as "Unexpected error".
            throw;
        }
        catch(Exception ex)
        {
            // Any other exception gets only a generic message, with the original kept as the inner
            // exception.
            throw new ExpressionRuntimeException("Unexpected error", ex);
        }
    }
}
