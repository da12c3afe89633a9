/*
 * Serializable frame holding the source, sink and Arrow record batch input of one pipeline call.
 */
using System;
using Apache.Arrow;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

[Orleans.GenerateSerializer]
public record PipelineCallFrame(Guid SourceId, Guid SinkId, int Source, int Sink, RecordBatch Input);
