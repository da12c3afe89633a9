/*
 * Models one run of a pipeline: its id, the pipeline it belongs to, its lifecycle status with UTC
 * timestamps, and alert counters for each severity, all serialized by Orleans. The constructors
 * either start a job in Initializing or restore one from stored values, and both build a fresh
 * zeroed alert summary. The lifecycle methods then overwrite Status and stamp the matching date.
 * CopyFrom and DeepCopy carry status and dates from one instance onto another.
 */
using System;
using System.Collections.Generic;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public class PipelineJob : Entity
    {
        /// <summary>
        /// Leaves Status, PipelineId and the dates at their defaults and AlertSummary null; only
        /// the other two constructors fill AlertSummary.
        /// </summary>
        public PipelineJob() { }

        public PipelineJob(Guid pipelineId)
            : this(Guid.NewGuid(), pipelineId)
        { }

        public PipelineJob(Guid id, Guid pipelineId)
        {
            Id = id;
            PipelineId = pipelineId;
            Status = PipelineJobStatus.Initializing;
            DateCreated = DateTime.UtcNow;
            AlertSummary = CreateAlertSummary();
        }

        public PipelineJob(Guid id, Guid pipelineId, PipelineJobStatus status, DateTime dateCreated, DateTime dateLastModified, DateTime? dateStarted, DateTime? dateCompleted, DateTime? dateCancelled)
        {
            Id = id;
            PipelineId = pipelineId;
            Status = status;
            DateCreated = dateCreated;
            DateLastModified = dateLastModified;
            DateStarted = dateStarted;
            DateCompleted = dateCompleted;
            DateCancelled = dateCancelled;
            AlertSummary = CreateAlertSummary();
        }

        /// <summary>
        /// Each job gets its own new dictionary with one zero-count summary for each of the four
        /// listed severities, so callers can look up and Increment them without adding entries
        /// first.
        /// </summary>
        private static IDictionary<PipelineAlertSeverity, PipelineAlertSummary> CreateAlertSummary() => new Dictionary<PipelineAlertSeverity, PipelineAlertSummary>
        {
            [PipelineAlertSeverity.Error] = new PipelineAlertSummary(PipelineAlertSeverity.Error, 0),
            [PipelineAlertSeverity.Fatal] = new PipelineAlertSummary(PipelineAlertSeverity.Fatal, 0),
            [PipelineAlertSeverity.Info] = new PipelineAlertSummary(PipelineAlertSeverity.Info, 0),
            [PipelineAlertSeverity.Warning] = new PipelineAlertSummary(PipelineAlertSeverity.Warning, 0)
        };

        /// <summary>
        /// None of the lifecycle methods checks the current Status; each one simply overwrites it,
        /// and those that begin or end a phase also stamp a UTC date.
        /// </summary>
        public void Start()
        {
            Status = PipelineJobStatus.Running;
            DateStarted = DateTime.UtcNow;
        }

        public void Cancel()
        {
            Status = PipelineJobStatus.Cancelled;
            DateCancelled = DateTime.UtcNow;
        }

        public void Cancelling()
        {
            Status = PipelineJobStatus.Cancelling;
        }

        public void Complete()
        {
            Status = PipelineJobStatus.Completed;
            DateCompleted = DateTime.UtcNow;
        }

        public void Faulting()
        {
            Status = PipelineJobStatus.Faulting;
        }

        /// <summary>
        /// Shares DateCompleted with Complete, so a faulted job's completion date is the time it
        /// faulted.
        /// </summary>
        public void Fault()
        {
            Status = PipelineJobStatus.Faulted;
            DateCompleted = DateTime.UtcNow;
        }

        /// <summary>
        /// Overwrites this instance's status and its four dates with the source's values, then
        /// returns this so it can be chained, as DeepCopy does.
        /// </summary>
        public PipelineJob CopyFrom(PipelineJob job)
        {
            Status = job.Status;
            DateCreated = job.DateCreated;
            DateCompleted = job.DateCompleted;
            DateStarted = job.DateStarted;
            DateCancelled = job.DateCancelled;
            return this;
        }

        public PipelineJob DeepCopy() => new PipelineJob(Id, PipelineId).CopyFrom(this);

        [Id(0)] public Guid PipelineId { get; }     
        [Id(1)] public PipelineJobStatus Status { get; private set; }
        [Id(2)] public DateTime? DateStarted { get; private set; }
        [Id(3)] public DateTime? DateCompleted { get; private set; }
        [Id(4)] public DateTime? DateCancelled { get; private set; }
        [Id(5)] public IDictionary<PipelineAlertSeverity, PipelineAlertSummary> AlertSummary { get; private set; }
    }
}
