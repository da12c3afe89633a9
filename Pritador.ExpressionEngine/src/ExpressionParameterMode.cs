namespace Pritador.ExpressionEngine;

/// <summary>
/// Specifies the mode to parse expressions.
/// </summary>
public enum ExpressionParameterMode
{
    /// <summary>
    /// Has no documented behaviour of its own beyond being the first value.
    /// </summary>
    Default,

    /// <summary>
    /// Defaults to use text when parsing expressions in a template.
    /// </summary>
    Text,
    
    /// <summary>
    /// Defaults to parsing <i>all</i> found expressions.
    /// </summary>
    Parameter,
}
