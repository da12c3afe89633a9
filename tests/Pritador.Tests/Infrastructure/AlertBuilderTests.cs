/*
 * Checks that AlertBuilder builds an open alert with a fresh id, that a builder copied from an
 * alert can acknowledge and unacknowledge it without changing the original, and that it refuses an
 * empty id, a repeated metadata key and a blank value.
 */
using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Tests.Infrastructure;

public class AlertBuilderTests
{
    [Fact]
    public void Acknowledged_alert_is_closed_and_a_new_one_open()
    {
        var created = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);

        var alert = new AlertBuilder()
            .Title("Disk full")
            .Message("Volume C: has no space left")
            .Severity(AlertSeverity.Error)
            .Created(created)
            .Metadata("node", "silo-1")
            .Build();

        Assert.NotEqual(Guid.Empty, alert.Id);
        Assert.Equal(AlertStatus.Open, alert.Status);
        Assert.Null(alert.DateAcknowledged);
        Assert.Equal("silo-1", alert.Metadata!["node"]);

        var acknowledgedAt = created.AddHours(1);
        // Starting from the built alert copies its fields; the metadata added here goes only to
        // the copy.
        var closed = new AlertBuilder(alert).Acknowledge(acknowledgedAt).Metadata("by", "admin").Build();

        // The copy keeps the alert and reads as acknowledged, the status the alert store looks for.
        Assert.Equal((alert.Id, "Disk full", AlertSeverity.Error, created), (closed.Id, closed.Title, closed.Severity, closed.DateCreated));
        Assert.Equal(AlertStatus.Acknowledged, closed.Status);
        Assert.Equal(acknowledgedAt, closed.DateAcknowledged);
        // The original's metadata lacks "by", so the copy did not write into the original's
        // dictionary.
        Assert.False(alert.Metadata.ContainsKey("by"));

        Assert.Equal(AlertStatus.Open, new AlertBuilder(closed).Unacknowledged().Build().Status);
    }

    [Fact]
    public void Empty_id_and_repeated_metadata_key_are_refused()
    {
        // An empty id is refused when Build runs; the repeated key is refused at the second
        // Metadata call, and a whitespace value is refused with ArgumentNullException.
        Assert.Throws<ArgumentException>(() => new AlertBuilder().Id(Guid.Empty).Title("x").Build());
        Assert.Throws<ArgumentException>(() => new AlertBuilder().Metadata("k", "a").Metadata("k", "b"));
        Assert.Throws<ArgumentNullException>(() => new AlertBuilder().Metadata("k", " "));
    }
}
