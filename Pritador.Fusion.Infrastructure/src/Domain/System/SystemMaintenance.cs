using Orleans;
using Orleans.Concurrency;
using System;
using Orleans.Core;
using static Pritador.Fusion.Infrastructure.Domain.System.ScheduledMaintenanceConfiguration;

namespace Pritador.Fusion.Infrastructure.Domain.System;

/// <summary>
/// Ping message for monitoring
/// </summary>
[GenerateSerializer]
public class Ping {
    /// <summary>
    /// True if this is the Setup service
    /// </summary>
    [Id(0)]
    public bool Setup { get; set; } = false;

    /// <summary>
    /// True if this is not part of a cluster
    /// </summary>
    [Id(1)]
    public bool Standalone { get; set; } = false;

    /// <summary>
    /// Current system time
    /// </summary>
    [Id(2)]
    public DateTimeOffset SystemTime { get; set; } = DateTimeOffset.MinValue;
}

/// <summary>
/// Result of an maintenance action
/// </summary>
[GenerateSerializer]
public class MaintenanceActionResult {
    /// <summary>
    /// Name of the action
    /// </summary>
    [Id(0)]
    public MaintenanceType Action { get; set; }

    /// <summary>
    /// When did it complete
    /// </summary>
    [Id(1)]
    public DateTime Completed { get; set; } = DateTime.MinValue;

    /// <summary>
    /// What time did the system start?
    /// </summary>
    [Id(2)]
    public DateTime Started { get; set; }

    /// <summary>
    /// Correllation ID that the schedule will use
    /// </summary>
    [Id(3)]
    public string ScheduleId { get; set; } = string.Empty;

    /// <summary>
    /// Did it succeed
    /// </summary>
    [Id(4)]
    public bool Success { get; set; } = false;

    /// <summary>
    /// If it failed, error message
    /// </summary>
    [Id(5)]
    public string? ErrorMessage { get; set; } = null;
}

/// <summary>
/// This holds the history maintenance actions and results
/// </summary>
[GenerateSerializer]
public class MaintenanceHistory {
    /// <summary>
    /// System maintenance configuration
    /// </summary>
    [Id(0)]
    public required ScheduledMaintenanceConfiguration.ScheduleItem Configuration { get; set; }

    /// <summary>
    /// Actions results history
    /// </summary>
    [Id(1)]
    public MaintenanceActionResult[] ActionResults { get; set; } = [];

    /// <summary>
    /// This holds the results of the initialization
    /// </summary>
    [GenerateSerializer, Immutable]
    public class InitializationResults {
        /// <summary>
        /// If it failed, error message
        /// </summary>
        [Id(0)]
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Did it succeed
        /// </summary>
        [Id(1)]
        public bool Success { get; set; }

        /// <summary>
        /// When was it initialized
        /// </summary>
        [Id(2)]
        public DateTime Timestamp { get; set; }
    }
    /// <summary>
    /// Initialize results
    /// </summary>
    [Id(2)]
    public InitializationResults? Initialization { get; set; } = null;
}
