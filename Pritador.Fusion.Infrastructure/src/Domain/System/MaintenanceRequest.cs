using Orleans;
using static Pritador.Fusion.Infrastructure.Domain.System.ScheduledMaintenanceConfiguration;

namespace Pritador.Fusion.Infrastructure.Domain.System;

/// <summary>
/// A maintenance run: the actions to take on items older than CutOffDays (-1 = everything).
/// </summary>
[GenerateSerializer]
public class MaintenanceRequest
{
    [Id(0)] public int CutOffDays { get; set; }
    [Id(1)] public MaintenanceType[] Actions { get; set; } = [];
}
