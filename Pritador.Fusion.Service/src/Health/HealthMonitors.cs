
namespace Pritador.Fusion.Service.Health
{
    /// <summary>
    /// Provides the keys for all available <see cref="IMonitorService{T, TThreshold}">health monitors</see>.
    /// </summary>
    public static class HealthMonitors
    {
        /// <summary>
        /// Represents the observation perspective for a system's utilization.
        /// </summary>
        /// <remarks>
        /// Monitors resource-use metrics representative of the system as a whole, 
        /// as opposed to a subsystem, communications component or other sub-component.
        /// </remarks>
        public const string Utilization = "system/health/utilization";
    }
}
