/*
 * Debug event carrying the Arrow record batch input seen at a breakpoint.
 */
using System;
using Apache.Arrow;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

[Orleans.GenerateSerializer]
public record PipelineBreakpointCallFrame(Guid BreakpointId, RecordBatch Input) : PipelineDebugEvent;
