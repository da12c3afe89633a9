/*
 * Import conflict strategies with aliases; Ignore is 3, apart from the values 0 to 2.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Backup;

public enum ImportConflictStrategy
{
    Unspecified,
    Replace,
    CreateNew,
    Create = CreateNew,
    Inherit = Unspecified,
    Rename = CreateNew,
    Ignore = 3
}
