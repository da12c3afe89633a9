/*
 * Engines compile a ScriptDefinition into a ScriptCompilation whose entry point matches
 * ScriptDelegate, and Kind selects which engine is used.
 */
namespace Pritador.Fusion.Pipeline.Script;

public delegate Task ScriptDelegate(
    IScriptContext context,
    Apache.Arrow.RecordBatch recordBatch,
    CancellationToken cancellationToken);

public interface IScriptEngine
{
    string Kind { get; }

    ScriptCompilation Compile(ScriptDefinition definition);
}
