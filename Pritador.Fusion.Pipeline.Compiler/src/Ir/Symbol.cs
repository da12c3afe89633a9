using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Pipeline.Compiler.Ir;

/// <summary>
/// An entry of the symbol table; the table keys it by Kind and a name.
/// </summary>
public abstract class Symbol(SymbolKind kind, string? name)
{
	public SymbolKind Kind { get; } = kind;
	public string? Name { get; } = name;
}

/// <summary>
/// One operator of a topology: Name is its unique variable name in generated code, Value the
/// topology operator and TypeDefinition the registered operator type.
/// </summary>
public class OperatorSymbol(
	string name,
	PipelineTopology topology,
	PipelineTopology.Operator value,
	OperatorDefinition typeDefinition,
	FunctionSymbol entry,
	List<FunctionSymbol> functions) : Symbol(SymbolKind.Operator, name)
{
	public PipelineTopology Topology { get; } = topology;
	public PipelineTopology.Operator Value { get; } = value;
	public OperatorDefinition TypeDefinition { get; } = typeDefinition;
	public FunctionSymbol Entry { get; } = entry;
	public List<FunctionSymbol> Functions { get; } = functions;
}

public class FunctionSymbol(FunctionDefinition definition, List<InputSymbol>? inputs, List<OutputSymbol>? outputs)
	: Symbol(SymbolKind.Function, definition.Name)
{
	public FunctionDefinition Definition { get; } = definition;
	public List<InputSymbol>? Inputs { get; } = inputs;
	public List<OutputSymbol>? Outputs { get; } = outputs;
}

public class InputSymbol(InputDefinition definition) : Symbol(SymbolKind.Input, definition.Name)
{
	public InputDefinition Definition { get; } = definition;
}

public class OutputSymbol(OutputDefinition definition) : Symbol(SymbolKind.Output, definition.Name)
{
	public OutputDefinition Definition { get; } = definition;
}

/// <summary>
/// The module of a topology; Entry is the operator its run starts at.
/// </summary>
public class ModuleSymbol(OperatorSymbol entry) : Symbol(SymbolKind.Module, entry.Topology.Id.ToString())
{
	public OperatorSymbol Entry { get; } = entry;
}
