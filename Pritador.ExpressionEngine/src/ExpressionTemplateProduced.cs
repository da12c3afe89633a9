using Pritador.ExpressionEngine.Runtime;

namespace Pritador.ExpressionEngine;

/// <summary>
/// Represents an evaluator factory for instantiating evaluators from template strings.
/// </summary>
public interface IExpressionEvaluatorFactory
{
    /// <summary>
    /// Instantiate an evaluator from a template.
    /// </summary>
    /// <param name="template"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    IExpressionTemplateEvaluator CreateTemplateEvaluator(string template, ExpressionTemplateEvalOptions options = null);
}

/// <summary>
/// Represents an abstraction for resolving parameter names.
/// </summary>
public interface IExpressionParameterResolver
{
    /// <summary>
    /// Given the index (e.g. 1,2,3,4), return the desired parameter name.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    string GetParameterName(int index);
    
    /// <summary>
    /// Given the index (e.g. 1,2,3,4), return the desired parameter key for metadata storage.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    string GetParameterKey(int index);
}

/// <summary>
/// Represents an expression template evaluator.
/// </summary>
public interface IExpressionTemplateEvaluator
{
    /// <summary>
    /// Exposes the environment.
    /// </summary>
    ExpressionEnvironment Environment { get; }

    /// <summary>
    /// Evaluates this template asynchronously.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    ValueTask<ExpressionTemplateResult> EvaluateAsync(CancellationToken cancellationToken = default);
}
