/*
 * Orleans-serializable backup contents: a format version, the originating request, and the
 * dashboards, resources, pipeline topologies and pipeline jobs.
 */
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Backup;

[GenerateSerializer]
public class BackupResult
{
    [Id(0)] public int Version { get; set; }
    /// <summary>
    /// Echoes the request, ids and resolutions included.
    /// </summary>
    [Id(1)] public BackupRequest Request { get; set; }
    [Id(2)] public Dashboard[] Dashboards { get; set; }
    [Id(3)] public Resource[] Resources { get; set; }
    [Id(4)] public PipelineTopology[] Pipelines { get; set; }
    [Id(5)] public PipelineJob[] PipelineJobs { get; set; }
}
