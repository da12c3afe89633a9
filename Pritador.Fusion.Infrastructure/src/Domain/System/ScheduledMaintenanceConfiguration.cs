using Orleans;
using Pritador.Scheduling.Models;

namespace Pritador.Fusion.Infrastructure.Domain.System;

/// <summary>
/// The stored maintenance schedules of the system grain.
/// </summary>
[GenerateSerializer]
public class ScheduledMaintenanceConfiguration
{
    [Id(0)] public bool Enabled { get; set; }
    [Id(1)] public List<ScheduleItem> Schedules { get; set; } = [];

    [GenerateSerializer]
    public class ScheduleItem : MaintenanceRequest
    {
        [Id(0)] public Guid Id { get; set; }
        [Id(1)] public string? Name { get; set; }
        [Id(2)] public string? Description { get; set; }
        [Id(3)] public bool Enabled { get; set; }
        [Id(4)] public Schedule? Schedule { get; set; }
    }

    public enum MaintenanceType
    {
        Logs,
        Alerts,
        PipelineEvents,
        PipelineJobs,
        Database
    }
}
