/*
 * Names positional expression parameters for SQL: index 2 gives key "param2" and placeholder
 * "@param2".
 */
using Pritador.ExpressionEngine;

namespace Pritador.Fusion.Pipeline.Database;

internal class SqlParameterResolver : IExpressionParameterResolver
{
    public string GetParameterKey(int index)
    {
        return $"param{index}";
    }

    public string GetParameterName(int index)
    {
        return $"@{GetParameterKey(index)}";
    }
}
