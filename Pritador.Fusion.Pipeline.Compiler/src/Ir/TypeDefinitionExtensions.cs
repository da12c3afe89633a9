namespace Pritador.Fusion.Pipeline.Compiler.Ir;
/// <summary>
/// Provides extension methods for working with <see cref="TypeDefinition"/> instances
/// and their storage types, including identification of null, integer, and real types.
/// </summary>
public static class TypeDefinitionExtensions {

    /// <summary>
    /// A fresh Null is built for every comparison, so the result rests on how == is defined for
    /// TypeDefinition.
    /// </summary>
    public static bool IsNull(this TypeDefinition def) =>
        def == KnownTypes.Null;

    /// <summary>
    /// Determines whether the specified type definition represents an integer type.
    /// </summary>
    /// <param name="def">The type definition to be evaluated as an integer type.</param>
    /// <returns>
    /// true if the specified type definition represents an integer type; otherwise, false.
    /// </returns>
    public static bool IsInteger(this TypeDefinition def) =>
        def.TypeId == KnownTypeId.Integer;

    /// <summary>
    /// Determines whether the specified type definition represents a real number type.
    /// </summary>
    /// <param name="def">The type definition to evaluate.</param>
    /// <returns>
    /// true if the specified type definition represents a real type; otherwise, false.
    /// </returns>
    public static bool IsReal(this TypeDefinition def) =>
        def.TypeId == KnownTypeId.Real;
}
