/*
 * Settings for one monitor: enable flag, alert gating, lookup key, the threshold the metric mean
 * is compared to, and warning and advisory intervals in seconds.
 */
using Pritador.Fusion.Infrastructure;

namespace Pritador.Fusion.Service.Options
{
    public class HealthMonitorOptions
    {
        public bool Enabled { get; set; }

        public bool Alert { get; set; }

        public string Key { get; set; }

        public double Threshold { get; set; }

        public int WarningInterval { get; set; }

        public int AdvisoryInterval { get; set; }
    }
}
