namespace Pritador.ExpressionEngine.Compiler;

/// <summary>
/// Describes the value type of an expression.
/// </summary>
public enum ExpressionValueType
{
    /// <summary>
    /// The expression value is unknown and will be inferred wherever possible.
    /// </summary>
    Any,
    
    /// <summary>
    /// The expression has no value.
    /// </summary>
    Void,
    
    /// <summary>
    /// Undocumented; named like the RecordBatch entry of KnownTypeId.
    /// </summary>
    RecordBatch,
    
    Array,
    
    /// <summary>
    /// The expression value is an object.
    /// </summary>
    Object,
    
    /// <summary>
    /// The expression value is a string.
    /// </summary>
    String,
    
    /// <summary>
    /// The expression value is numeric.
    /// </summary>
    Number,
    
    /// <summary>
    /// The expression value is boolean.
    /// </summary>
    Boolean,
}
