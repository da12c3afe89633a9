/*
 * Finds engines by Kind among the set injected at construction.
 */
using Pritador.Fusion.Pipeline.Script;

using System.Collections.Immutable;

namespace Pritador.Fusion.Pipeline.Script;

public class ScriptEngineFactory
{
    public ScriptEngineFactory(IEnumerable<IScriptEngine> engines)
    {
        Engines = engines.ToImmutableArray();
    }

    ImmutableArray<IScriptEngine> Engines { get; }

    public IScriptEngine Create(string kind)
    {
        // Kind matching is exact and case-sensitive. With duplicate kinds the first registered
        // engine wins, and no match throws instead of returning null.
        if (Engines.FirstOrDefault(x => x.Kind == kind) is not { } engine)
        {
            throw new ArgumentException("The specified script engine with kind <" + kind + "> is unavailable or not registered.");
        }
        return engine;
    }
}
