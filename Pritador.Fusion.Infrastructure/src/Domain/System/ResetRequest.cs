using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.System;

/// <summary>
/// What a reset clears: logs, data (pipelines, dashboards, resources) and the licence configuration.
/// </summary>
[GenerateSerializer]
public class ResetRequest
{
    [Id(0)] public bool Logs { get; set; }
    [Id(1)] public bool Data { get; set; }
    [Id(2)] public bool License { get; set; }

    public bool IsEmpty => !(Logs || Data || License);
}
