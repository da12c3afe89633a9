/*
 * Describes one operator as placed in a specific job: the job id, the topology and topology
 * operator it came from, its kind, and its configuration, serialized by Orleans.
 */
using System;
using System.Collections.Generic;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public sealed class PipelineOperatorInstance
    {
        public PipelineOperatorInstance(Guid jobId, Guid pipelineTopologyId, Guid pipelineTopologyOperatorId, string kind, IReadOnlyDictionary<string, string> config)
        {
            JobId = jobId;
            PipelineTopologyId = pipelineTopologyId;
            PipelineTopologyOperatorId = pipelineTopologyOperatorId;
            Kind = kind;
            // Keeps the dictionary reference it is given rather than copying it.
            Configuration = config;
        }

        [Id(0)] public Guid JobId { get; }
        [Id(1)] public Guid PipelineTopologyId { get; }
        [Id(2)] public Guid PipelineTopologyOperatorId { get; }
        [Id(3)] public string Kind { get; }
        [Id(4)] public IReadOnlyDictionary<string, string> Configuration { get; }
    }
}
