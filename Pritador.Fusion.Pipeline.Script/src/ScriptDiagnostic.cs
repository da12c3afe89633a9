namespace Pritador.Fusion.Pipeline.Script;

/// <summary>
/// One compiler message about a script, with its 1-based line and column in the script source.
/// </summary>
public class ScriptDiagnostic
{
    public ScriptDiagnostic(Severity severity, string message, int line, int column)
    {
        Severity = severity;
        Message = message;
        Line = line;
        Column = column;
    }

    public Severity Severity { get; }

    public string Message { get; }

    public int Line { get; }

    public int Column { get; }
}
