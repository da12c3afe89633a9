using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.ExpressionEngine.Runtime;
using Pritador.Fusion.Infrastructure.Expressions;

namespace Pritador.Fusion.Infrastructure;

public static class ArrowArrayExtensions
{
    /// <summary>
    /// Evaluates the expression once per element, with the element bound as <c>value</c> and its
    /// position as <c>index</c>; numbers give a double column, text a string column, nulls stay null.
    /// </summary>
    public static IArrowArray MapExpression(this IArrowArray column, ExpressionEvaluator evaluator, CancellationToken cancellationToken = default)
    {
        var results = new Value[column.Length];

        for (var i = 0; i < column.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            evaluator.Environment.Set("value", column, i);
            evaluator.Environment.Set("index", i);
            results[i] = evaluator.Evaluate();
        }

        if (results.Any(x => x is StringValue))
        {
            var strings = new StringArray.Builder();
            foreach (var result in results)
            {
                if (result.IsNull) strings.AppendNull();
                else strings.Append(result.Expect<StringValue>().Value);
            }

            return strings.Build();
        }

        var numbers = new DoubleArray.Builder();
        foreach (var result in results)
        {
            if (result.IsNull) numbers.AppendNull();
            else numbers.Append(result.Expect<NumberValue>().Value);
        }

        return numbers.Build();
    }

    /// <summary>
    /// Evaluates the expression per row index in rowIndexes, over the batch bound as <c>input</c>.
    /// </summary>
    public static IArrowArray MapExpression(this IArrowArray rowIndexes, string expression, RecordBatch data)
    {
        var evaluator = ExpressionEvaluator.Create(expression);
        evaluator.Environment.SetInput(data);

        return rowIndexes.MapExpression(evaluator);
    }
}
