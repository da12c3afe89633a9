using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.System;

/// <summary>
/// The cluster as the system grain reports it: its name, advisories and the last summary of each node.
/// </summary>
[GenerateSerializer]
public partial class SystemInformation
{
    [Id(0)] public string? ClusterName { get; set; }
    [Id(1)] public bool HealthMonitoring { get; set; }
    [Id(2)] public Advisory[] Advisories { get; set; } = [];
    [Id(3)] public Node[] Nodes { get; set; } = [];
}
