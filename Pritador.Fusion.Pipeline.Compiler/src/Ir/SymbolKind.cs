/*
 * Symbol categories, paired with a name as SymbolTable's lookup key.
 */
namespace Pritador.Fusion.Pipeline.Compiler.Ir;

public enum SymbolKind
{
	Module = 0,
	Variable = 1,
	Function = 2,
	Input = 3,
	Output = 4,
	Event = 5,
	Operator = 6
}
