using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Backup;

/// <summary>
/// Represents an issue encountered during data import.
/// </summary>
/// <param name="EntityId">The ID of the entity that caused the issue.</param>
/// <param name="Severity">The severity level of the issue.</param>
/// <param name="Message">The issue message.</param>
[GenerateSerializer]
public record ImportIssue(Guid EntityId, ImportIssueSeverity Severity, string Message);
