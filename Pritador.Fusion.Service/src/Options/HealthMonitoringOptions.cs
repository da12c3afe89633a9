/*
 * Global health monitoring settings, split into a property part and a constructor part. The
 * constructor turns monitoring on, sets MonitorInterval to 15 and starts with no monitors.
 */
using System.Collections.Generic;

namespace Pritador.Fusion.Service.Options
{
    public partial class HealthMonitoringOptions
    {
        public bool Enabled { get; set; }

        public int MonitorInterval { get; set; }

        public List<HealthMonitorOptions> Monitors { get; set; }
    }

    public partial class HealthMonitoringOptions
    {
        public HealthMonitoringOptions()
        {
            Enabled = true;

            this.MonitorInterval = 15;
            // An empty list here is what lets the factory add its default monitor.
            this.Monitors = new List<HealthMonitorOptions>();
        }
    }
}
