/*
 * Orleans-serializable import outcome: the resulting schema plus the issues found.
 */
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Backup;

[GenerateSerializer]
public class ImportResult
{
    /// <summary>
    /// Computed and not serialized. It is true when Issues is null, empty or holds no Error.
    /// </summary>
    public bool Succeeded => Issues == null || Issues.Any(x => x.Severity == ImportIssueSeverity.Error) == false;
    [Id(0)] public SchemaAssemblyContainer Schema { get; set; }
    [Id(1)] public ICollection<ImportIssue> Issues { get; set; }
}
