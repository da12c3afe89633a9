/*
 * Holds one compiled placeholder of a template: its compiled unit, its mode, and the start and
 * length of its regex match, which ExpressionTemplate uses to copy the literal text around it.
 */
using Pritador.ExpressionEngine.Compiler;
using System.Text.RegularExpressions;

namespace Pritador.ExpressionEngine;
internal class ExpressionParameter
{
    internal ExpressionUnit Unit { get; }
    public ExpressionParameterMode Mode { get; }
    public int StartIndex { get; }
    public int Length { get; }

    public ExpressionParameter(
        ExpressionParameterMode parameterMode,
        Match match,
        ExpressionUnit unit)
    {
        Unit = unit;
        Mode = parameterMode;
        StartIndex = match.Index;
        Length = match.Length;
    }
}
