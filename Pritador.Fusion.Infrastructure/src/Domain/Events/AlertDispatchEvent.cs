/*
 * Wraps a required alert with the UTC time of construction as an immutable Orleans-serialized
 * event; a null alert throws ArgumentNullException.
 */
using System;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Events
{
    [GenerateSerializer]
    [Immutable]
    public class AlertDispatchEvent
    {
        public AlertDispatchEvent(Alert alert)
        {
            this.Alert = alert ?? throw new ArgumentNullException(nameof(alert));
            this.Timestamp = DateTime.UtcNow;
        }

        [Id(0)]
        public DateTime Timestamp { get; }

        [Id(1)]
        public Alert Alert { get; }
    }
}
