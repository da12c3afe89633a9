/*
 * Script check outcome: success flag and diagnostics, an initially empty list.
 */
namespace Pritador.Fusion.Pipeline.Script.ResourceHandlers;

public class ScriptValidateResponse
{
    public bool IsSuccess { get; set; }

    public List<ScriptDiagnostic> Diagnostics { get; set; } = [];
}
