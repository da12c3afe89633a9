namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// How the results of several conditions are joined.
/// </summary>
public enum LogicalOperator
{
    And,
    Or
}
