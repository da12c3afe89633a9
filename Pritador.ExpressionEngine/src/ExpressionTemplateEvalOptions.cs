/*
 * Settings read by ExpressionTemplate.Create: a resolver that turns placeholders into named
 * parameters, an encoder for inline values, and whether the compiler optimizes.
 */
using Pritador.ExpressionEngine.Compiler;
using Pritador.ExpressionEngine.Runtime;

namespace Pritador.ExpressionEngine;

public class ExpressionTemplateEvalOptions
{
    /// <summary>
    /// A new instance has Optimize false; only this shared Default turns it on.
    /// </summary>
    public static readonly ExpressionTemplateEvalOptions Default = new ExpressionTemplateEvalOptions()
    {
        Optimize = true
    };

    public IExpressionParameterResolver ParameterResolver { get; set; }
    public Func<Value, string> ValueEncoder { get; set; }
    public bool Optimize { get; set; }
}
