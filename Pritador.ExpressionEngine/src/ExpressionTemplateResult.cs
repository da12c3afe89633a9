/*
 * Carries the rendered template text and, in placeholder order, each evaluated value along with
 * the parameter key it was given, if any.
 */
using Pritador.ExpressionEngine.Runtime;

namespace Pritador.ExpressionEngine;

public class ExpressionTemplateResult
{
    public string Content { get; }
    public IEnumerable<Expression> Expressions { get; }

    /// <summary>
    /// The lookup ignores case and uses Single, so it throws when no expression, or more than one,
    /// has that key.
    /// </summary>
    public Expression GetExpressionByKey(string key)
    {
        return Expressions
            .Single(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    internal ExpressionTemplateResult(string content, IEnumerable<Expression> expressions)
    {
        Content = content ?? string.Empty;
        Expressions = expressions ?? [];
    }

    public class Expression
    {
        public string Key { get; }
        public Value Value { get; }
        public bool IsParameter { get => !string.IsNullOrEmpty(Key); }

        public Expression(Value value, string key = null)
        {
            Value = value ?? NullValue.Default;
            Key = key;
        }
    }
}
