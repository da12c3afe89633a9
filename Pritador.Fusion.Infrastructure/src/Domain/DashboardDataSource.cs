/*
 * Dashboard event that carries one Arrow record batch for a named source, tagged with the pipeline
 * topology and job it came from and a timestamp. Marked immutable so Orleans can pass it without
 * deep copying, and every property is get-only and set once by the constructor.
 */
using Apache.Arrow;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [Immutable]
    [GenerateSerializer]
    public class DashboardDataSource : DashboardEvent
    {
        [Id(0)]
        public DateTime Timestamp { get; }
        [Id(1)]
        public RecordBatch RecordBatch { get; }
        [Id(2)]
        public Guid JobId { get; }
        [Id(3)]
        public string Name { get; }
        [Id(4)]
        public Guid PipelineTopologyId { get; }

        public DashboardDataSource(RecordBatch recordBatch, string name, Guid pipelineTopologyId, Guid jobId, DateTime timestamp)
        {
            Timestamp = timestamp;
            RecordBatch = recordBatch;
            JobId = jobId;
            Name = name;
            PipelineTopologyId = pipelineTopologyId;
        }
    }
}
