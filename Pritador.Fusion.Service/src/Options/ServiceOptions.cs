/*
 * Root service configuration that groups the cluster, database, health, licensing and security
 * sections. It is split into a property part and a constructor part.
 */
using Pritador.Fusion.Infrastructure;

namespace Pritador.Fusion.Service.Options
{
    public partial class ServiceOptions
    {
        public bool Setup { get; set; }

        public string? Name { get; set; }

        public ClusterOptions Cluster { get; set; }

        public DatabasePersistenceOptions Database { get; set; }

        public HealthOptions Health { get; set; }

        public LicensingOptions Licensing { get; set; }

        public SecurityOptions Security { get; set; }
    }

    public partial class ServiceOptions
    {
        /// <summary>
        /// Sets Setup to false and Name to "fusion", and creates the database, cluster, health and
        /// licensing sections.
        /// </summary>
        public ServiceOptions()
        {
            Setup = false;
            Name = "fusion";
            Database = new DatabasePersistenceOptions();
            Cluster = new ClusterOptions();
            Health = new HealthOptions();
            Licensing = new LicensingOptions();
        }
    }
}
