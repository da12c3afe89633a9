/*
 * Issue severities Info, Warning and Error; ImportResult treats Error as failure.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Backup;

public enum ImportIssueSeverity
{
    Info,
    Warning,
    Error
}
