using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Pipeline.Compiler;

/// <summary>
/// A message about a compilation, optionally tied to one topology operator.
/// </summary>
public record PipelineDiagnostic(PipelineAlertSeverity Severity, string Message, Guid? OperatorId = null);
