/*
 * Diagnostic levels; Fatal marks a missing entry point, and Debug catches unmapped Roslyn
 * severities.
 */
namespace Pritador.Fusion.Pipeline.Script;

public enum Severity
{
    Info, Warning, Error, Debug, Fatal
}
