/*
 * Conflict severities with values Warning 0, Error 1, Information 2.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Backup;

public enum EntityConflictSeverity
{
    Warning,
    Error,
    Information
}
