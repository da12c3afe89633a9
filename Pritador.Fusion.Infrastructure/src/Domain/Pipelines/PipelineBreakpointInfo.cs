/*
 * Serializable snapshot of where a breakpoint was hit, with source and sink identifiers.
 */
using System;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

[Orleans.GenerateSerializer]
public record PipelineBreakpointInfo(Guid BreakpointId, Guid SourceId, Guid SinkId, int Source, int Sink);
