/*
 * Four severities from Info to Fatal; Information and Critical are aliases.
 */
namespace Pritador.Fusion.Infrastructure.Domain;

public enum PipelineAlertSeverity
{
    Info,
    Warning,
    Error,
    Fatal,
    Information = Info,
    Critical = Fatal
}
