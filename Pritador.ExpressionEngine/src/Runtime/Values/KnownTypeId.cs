namespace Pritador.ExpressionEngine.Runtime.Values;

/// <summary>
/// An enumeration containing specific negative numbers used to identify intrinsic types.
/// </summary>
public enum KnownTypeId
{
    /// <summary>
    /// Represents the null type.
    /// </summary>
    Null = -1,
    
    /// <summary>
    /// Represents the CLR type <c>System.Double</c>.
    /// </summary>
    Number = -2,
    
    /// <summary>
    /// Members are negative so they can be told apart from non-negative type ids.
    /// </summary>
    String = -3,
    Array = -4,
    RecordBatch = -5,
}
