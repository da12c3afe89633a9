/*
 * An alert record with defaults for id, UTC creation time and empty metadata; numbered Id
 * attributes give the generated serializer stable field identities.
 */
using System.Text.Json;

namespace Pritador.Fusion.Infrastructure.Domain;

[GenerateSerializer]
public record Alert
{
    [Id(0)]
    public Guid Id { get; set; } = Guid.NewGuid();

    [Id(1)]
    public AlertSeverity Severity { get; set; }

    [Id(2)]
    public AlertStatus Status { get; set; }

    [Id(3)]
    public DateTime DateCreated { get; set; } = DateTime.UtcNow;

    [Id(4)]
    public DateTime? DateAcknowledged { get; set; }

    [Id(5)]
    public string Title { get; set; }

    [Id(6)]
    public string? Message { get; set; }

    [Id(7)]
    public IDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Replaces the record's generated ToString with JSON built from shared serializer options.
    /// </summary>
    public override string ToString() => JsonSerializer.Serialize(this, SerializerOptions.Default);
}
