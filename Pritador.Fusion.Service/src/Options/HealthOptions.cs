/*
 * Wraps the health monitoring settings and creates a default monitoring section at construction.
 */
namespace Pritador.Fusion.Service.Options
{
    public class HealthOptions
    {
        public HealthMonitoringOptions Monitoring { get; set; }

        public HealthOptions() 
        {
            Monitoring = new HealthMonitoringOptions();
        }
    }
}
