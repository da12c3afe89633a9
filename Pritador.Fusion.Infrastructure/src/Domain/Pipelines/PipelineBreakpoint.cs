/*
 * Serializable pairing of a breakpoint id with the operator it is attached to.
 */
using System;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

[Orleans.GenerateSerializer]
public record PipelineBreakpoint(Guid BreakpointId, Guid OperatorId);
