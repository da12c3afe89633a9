using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Backup;

/// <summary>
/// Severity and Description are required, so every issue can be shown and counted.
/// </summary>
[GenerateSerializer]
public class ImportIssue
{
    /// <summary>
    /// The severity of the issue.
    /// </summary>
    [Id(0)] public required ImportIssueSeverity Severity { get; init; }
    
    /// <summary>
    /// A description of the issue.
    /// </summary>
    [Id(1)] public required string Description { get; init; }
}
