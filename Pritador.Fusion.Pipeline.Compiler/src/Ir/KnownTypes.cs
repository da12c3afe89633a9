namespace Pritador.Fusion.Pipeline.Compiler.Ir;

/// <summary>
/// Provides predefined instances of common Arrow type definitions used throughout the intermediate representation.
/// </summary>
/// <remarks>
/// KnownTypes includes definitions for primitive integer and floating-point types, as well as special types
/// such as Null and RecordBatch. These static instances can be used to avoid repeated allocation of commonly used
/// type definitions and to ensure consistency across the compiller pipeline.
/// </remarks>
public static class KnownTypes {
    /// <summary>
    /// Gets the Null non-nullable type definition.
    /// Represents the type used when an expression encounters a null (nullable) value.
    /// <para>
    /// Equivalent to: arrow::null
    /// </para>
    /// </summary>
    public static TypeDefinition Null => new TypeDefinition("Null", KnownTypeId.Null);

    /// <summary>
    /// Each property body builds a new instance on every read, so two reads are never the same
    /// object.
    /// </summary>
    public static IntegerDefinition Int8 => new IntegerDefinition("Int8", 8, false);

    public static IntegerDefinition Int16 => new IntegerDefinition("Int16", 16, false);
    public static IntegerDefinition Int32 => new IntegerDefinition("Int32", 32, false);

    /// <summary>
    /// Boolean is modelled as an 8-bit integer definition. It differs from Int8 only in the name
    /// "Bool", so checks that go by width or kind see the two alike.
    /// </summary>
    public static IntegerDefinition Boolean => new IntegerDefinition("Bool", 8, false);

    public static IntegerDefinition Int64 => new IntegerDefinition("Int64", 64, false);

    /// <summary>
    /// Float widths are given in bits, the same as for the integer definitions.
    /// </summary>
    public static FloatDefinition Float16 => new FloatDefinition("Float16", 16);
    public static FloatDefinition Float32 => new FloatDefinition("Float32", 32);

    public static FloatDefinition Float64 => new FloatDefinition("Float64", 64);

    public static TypeDefinition RecordBatch => new TypeDefinition("RecordBatch", KnownTypeId.RecordBatch);
}
