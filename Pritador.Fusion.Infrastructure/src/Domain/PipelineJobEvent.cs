/*
 * Base for the immutable events a job emits, each carrying its kind, a UTC timestamp, the job id
 * and the pipeline id. The internal constructor limits subclasses to this assembly, and Kind lets
 * consumers branch without type tests.
 */
using System;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer, Immutable]
    public abstract class PipelineJobEvent
    {
        internal PipelineJobEvent(EventKind kind, DateTime timestamp, Guid jobId, Guid pipelineId)
        {
            Kind = kind;
            Timestamp = timestamp;
            JobId = jobId;
            PipelineId = pipelineId;
        }

        [Id(0)] public EventKind Kind { get; }
        [Id(1)] public DateTime Timestamp { get; }
        [Id(2)] public Guid JobId { get; }
        [Id(3)] public Guid PipelineId { get; }

        public enum EventKind
        {
            Created,
            StatusChanged,
            Alert
        }
    }
}
