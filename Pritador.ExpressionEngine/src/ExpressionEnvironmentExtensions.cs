using Apache.Arrow;
using Pritador.ExpressionEngine.Runtime;

namespace Pritador.ExpressionEngine;

/// <summary>
/// Binds a pipeline's record batch into an expression environment, where expressions and templates
/// read it as <c>input</c>, e.g. <c>{{ input["name"]:first() }}</c>.
/// </summary>
public static class ExpressionEnvironmentExtensions
{
    public const string InputName = "input";

    public static ExpressionEnvironment SetInput(this ExpressionEnvironment environment, RecordBatch data)
    {
        return environment.Set(InputName, data);
    }

    public static ValueTask<ExpressionTemplateResult> EvaluateWithDataAsync(this IExpressionTemplateEvaluator evaluator,
        RecordBatch data, CancellationToken cancellationToken = default)
    {
        evaluator.Environment.SetInput(data);
        return evaluator.EvaluateAsync(cancellationToken);
    }
}
