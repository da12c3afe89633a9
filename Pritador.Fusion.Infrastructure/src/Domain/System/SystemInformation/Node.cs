/*
 * Holds one node's status snapshot (version, time, CPU, memory, uptime, deployment, database) as
 * an Orleans-serializable type nested in SystemInformation, where each Id tag keys its member in
 * the serialized form.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.System;

public partial class SystemInformation
{

[GenerateSerializer]
public class Node
{
    [Id(0)] public string Name { get; set; } = null!;
    [Id(1)] public SemanticVersion? Version { get; set; } = null!;
    [Id(2)] public DateTimeOffset Timestamp { get; set; }
    [Id(3)] public double? Cpu { get; set; }
    [Id(4)] public double? MemoryTotal { get; set; }
    [Id(5)] public double? MemoryAvailable { get; set; }
    [Id(6)] public double? MemoryUsed { get; set; }
    [Id(7)] public TimeSpan? Uptime { get; set; }
    [Id(8)] public string? DeploymentName { get; set; }
    [Id(9)] public string? DeploymentBranch { get; set; }
    [Id(10)] public string? DeploymentReleaseId { get; set; }
    /// <summary>
    /// Starts null despite its non-nullable type, so assign it before reading.
    /// </summary>
    [Id(11)] public DatabaseInfo Database { get; set; } = null!;
}
}
