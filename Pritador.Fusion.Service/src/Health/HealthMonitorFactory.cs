/*
 * Creates health monitors by key from the service options. On construction, if monitoring is
 * enabled and no monitors are configured, it adds a default utilization monitor to the shared
 * options list. That default alerts, uses a 0.7 threshold, warns every 15 minutes and advises
 * hourly.
 */
using System.Linq;

using Pritador.Fusion.Service.Health.Monitors;
using Pritador.Fusion.Service.Options;

using Microsoft.Extensions.Options;
using Orleans;

namespace Pritador.Fusion.Service.Health
{
    public class HealthMonitorFactory
    {
        private IOptions<ServiceOptions> Options { get; }
        private IGrainFactory GrainFactory { get; }

        public HealthMonitorFactory(IOptions<ServiceOptions> options, IGrainFactory grainFactory)
        {
            this.Options = options;
            this.GrainFactory = grainFactory;

            HealthMonitoringOptions monitoringOptions = this.Options.Value.Health.Monitoring;
            if (monitoringOptions.Enabled && monitoringOptions.Monitors.Count == 0)
            {
                monitoringOptions.Monitors.Add(new HealthMonitorOptions
                {
                    Enabled = true,
                    Key = HealthMonitors.Utilization,
                    AdvisoryInterval = 3600,
                    WarningInterval = 15 * 60,
                    Alert = true,
                    Threshold = 0.7,
                });
            }
        }

        /// <summary>
        /// Returns null when no options entry has this key, or when the key has no monitor type.
        /// Only the utilization key maps to one. With duplicate keys, the first entry wins. The
        /// entry's Enabled flag is not checked here.
        /// </summary>
        public HealthMonitor? CreateHealthMonitor(string key)
        {
            HealthMonitorOptions? options = Options.Value.Health.Monitoring.Monitors.FirstOrDefault(x => x.Key == key);
            if (options is null)
                return null;

            if (key == HealthMonitors.Utilization)
                return new SystemUtilizationMonitor(options, GrainFactory);

            return null;
        }
    }
}
