namespace Pritador.Fusion.Pipeline.Compiler.Ir;

/// <summary>
/// A named type of the pipeline type system; records compare by value, so two definitions with
/// the same name and kind are equal.
/// </summary>
public record TypeDefinition(string Name, KnownTypeId TypeId);

public record IntegerDefinition(string Name, int Bits, bool Unsigned) : TypeDefinition(Name, KnownTypeId.Integer);

public record FloatDefinition(string Name, int Bits) : TypeDefinition(Name, KnownTypeId.Real);

public record FunctionDefinition(
    string Name,
    IReadOnlyList<InputDefinition>? Inputs,
    IReadOnlyList<OutputDefinition>? Outputs,
    IReadOnlyList<Metadata>? Metadata) : TypeDefinition(Name, KnownTypeId.Function);

public record InputDefinition(string Name);

public record OutputDefinition(string Name);

public record Metadata(string Key, string Value);
