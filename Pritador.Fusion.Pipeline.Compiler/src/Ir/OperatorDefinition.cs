/*
 * Models an operator as a named type with an entry function, metadata list and function list.
 */
namespace Pritador.Fusion.Pipeline.Compiler.Ir;

public record OperatorDefinition(
    string Name,
    FunctionDefinition Entry,
    IReadOnlyList<Metadata> Metadata,
    IReadOnlyList<FunctionDefinition> Functions) : TypeDefinition(Name, KnownTypeId.Operator);
