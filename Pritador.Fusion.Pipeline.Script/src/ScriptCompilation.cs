/*
 * Immutable result of Compile: a success flag, the diagnostics, and an entry point that is null
 * after validation or any failure.
 */
namespace Pritador.Fusion.Pipeline.Script;

public class ScriptCompilation
{
    public ScriptCompilation(
        bool success,
        ScriptDelegate? entryPoint,
        IEnumerable<ScriptDiagnostic> diagnostics)
    {
        EntryPoint = entryPoint;
        Diagnostics = diagnostics;
        IsSuccess = success;
    }

    public ScriptDelegate? EntryPoint { get; }

    public IEnumerable<ScriptDiagnostic> Diagnostics { get; }

    public bool IsSuccess { get; }
}
