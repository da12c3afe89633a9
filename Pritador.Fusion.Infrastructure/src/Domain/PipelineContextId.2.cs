using System.Diagnostics.CodeAnalysis;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain;

/// <summary>
/// Uniquely identifies a runtime context by its position in the execution hierarchy.
/// OperatorId is null for job and pipeline contexts.
/// </summary>
[GenerateSerializer]
public record struct PipelineContextId(
    Guid JobId,
    Guid PipelineId,
    Guid? OperatorId
);
