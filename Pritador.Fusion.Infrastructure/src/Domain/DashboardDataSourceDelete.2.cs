/*
 * Dashboard event telling consumers to drop the data source with this name from the given pipeline
 * topology; it is immutable and set once by the constructor.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [Immutable]
    [GenerateSerializer]
    public class DashboardDataSourceDelete : DashboardEvent
    {
        [Id(0)]
        public string Name { get; }
        [Id(1)]
        public Guid PipelineTopologyId { get; }

        public DashboardDataSourceDelete(string name, Guid topologyId)
        {
            Name = name;
            PipelineTopologyId = topologyId;
        }
    }
}
