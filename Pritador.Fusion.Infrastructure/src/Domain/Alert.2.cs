/*
 * Serializable alert records for Orleans, each field tagged with a fixed Id so its serialized slot
 * stays stable. Status and DateAcknowledged are set independently here; AlertBuilder derives one
 * from the other.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public class Alert
    {
        [Id(0)] public Guid Id { get; set; }
        [Id(1)] public AlertSeverity Severity { get; set; }
        [Id(2)] public AlertStatus Status { get; set; }
        [Id(3)] public DateTime DateCreated { get; set; }
        [Id(4)] public DateTime? DateAcknowledged { get; set; }
        [Id(5)] public string Title { get; set; } = null!;
        [Id(6)] public string Message { get; set; } = null!;
        [Id(7)] public IDictionary<string, string>? Metadata { get; set; }
    }

    /// <summary>
    /// Wraps a collection of alerts so it travels as one serializable value; the given collection
    /// is stored as is, not copied.
    /// </summary>
    [GenerateSerializer]
    public class AlertIndex(ICollection<Alert> alerts)
    {
        [Id(0)] public ICollection<Alert> Alerts { get; set; }= alerts;
    }
}
