namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// The comparison a filter or condition applies between a column value (left) and the configured
/// value (right); the null checks ignore the configured value.
/// </summary>
public enum ValueOperator
{
    EqualTo,
    NotEqualTo,
    GreaterThan,
    GreaterThanOrEqualTo,
    LessThan,
    LessThanOrEqualTo,
    IsNull,
    IsNotNull
}
