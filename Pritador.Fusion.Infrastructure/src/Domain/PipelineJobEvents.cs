/*
 * Defines the three concrete job events, one for each EventKind, and each stamps its own Timestamp
 * with the current UTC time when it is constructed.
 */
using System;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer, Immutable]
    public class CreatedPipelineJobEvent : PipelineJobEvent
    {
        /// <summary>
        /// DateCreated is the job's creation time and can differ from Timestamp, which records when
        /// this event object was made.
        /// </summary>
        public CreatedPipelineJobEvent(Guid jobId, Guid pipelineId, DateTime dateCreated)
            : base(EventKind.Created, DateTime.UtcNow, jobId, pipelineId)
        {
            DateCreated = dateCreated;
        }

        [Id(0)] public DateTime DateCreated { get; }
    }

    [GenerateSerializer, Immutable]
    public class StatusChangedPipelineJobEvent : PipelineJobEvent
    {
        public StatusChangedPipelineJobEvent(Guid jobId, Guid pipelineId, PipelineJobStatus previousStatus, PipelineJobStatus currentStatus)
            : base(EventKind.StatusChanged, DateTime.UtcNow, jobId, pipelineId)
        {
            // A status change must be a real change; for example Running to Running throws
            // ArgumentException.
            if (previousStatus == currentStatus)
                throw new ArgumentException("Previous job status must not be identical to the current status.");
            
            PreviousStatus = previousStatus;
            Status = currentStatus;
        }

        [Id(0)] public PipelineJobStatus PreviousStatus { get; }
        [Id(1)] public PipelineJobStatus Status { get; }
    }

    [GenerateSerializer, Immutable]
    public class AlertPipelineJobEvent : PipelineJobEvent
    {
        public AlertPipelineJobEvent(Guid jobId, Guid pipelineId, PipelineAlert alert)
            : base(EventKind.Alert, DateTime.UtcNow, jobId, pipelineId)
        {
            // A null alert throws ArgumentNullException, so an event built through this
            // constructor always holds an alert.
            Alert = alert ?? throw new ArgumentNullException(nameof(alert));
        }

        [Id(0)] public PipelineAlert Alert { get; }
    }
}
