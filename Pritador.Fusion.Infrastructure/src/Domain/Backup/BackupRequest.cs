/*
 * Orleans-serializable request naming the backup file, the ids of resources, dashboards, pipelines
 * and pipeline jobs to include, and conflict resolutions.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Backup;

[GenerateSerializer]
public class BackupRequest
{
    [Id(0)] public string FileName { get; set; }
    [Id(1)] public Guid[] ResourceIds { get; set; }
    [Id(2)] public Guid[] DashboardIds { get; set; }
    [Id(3)] public Guid[] PipelineIds { get; set; }
    [Id(4)] public Guid[] PipelineJobIds { get; set; }
    [Id(5)] public ICollection<EntityConflictResolution> Resolutions { get; set; }
}
