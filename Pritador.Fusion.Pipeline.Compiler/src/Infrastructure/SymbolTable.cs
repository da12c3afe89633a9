/*
 * Keys symbols by kind and name together, so one name can hold several kinds.
 */
using Pritador.Fusion.Pipeline.Compiler.Ir;

namespace Pritador.Fusion.Pipeline.Compiler.Infrastructure;

public class SymbolTable
{
	private IDictionary<(SymbolKind Kind, string Name), Symbol> Symbols { get; }

	public SymbolTable()
	{
		Symbols = new Dictionary<(SymbolKind, string), Symbol>();
	}
	
	public T? FindSymbolByName<T>(SymbolKind kind, string name) where T : Symbol
	{
		// Returns null when the key is missing or the stored symbol is not a T.
		if(!Symbols.TryGetValue((kind, name), out var potential))
			return default(T);

		return potential as T;
	}

	public void Add(string name, Symbol symbol)
	{
		// Dictionary.Add throws ArgumentException on a repeated kind-and-name pair.
		Symbols.Add((symbol.Kind, name), symbol);
	}
}
