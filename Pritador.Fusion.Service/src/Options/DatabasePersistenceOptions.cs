/*
 * Database persistence settings: the provider name, whether to migrate, and separate connection
 * strings for normal use and for migration.
 */
namespace Pritador.Fusion.Service.Options
{
    public class DatabasePersistenceOptions
    {
        public const string DefaultClusteredProvider = "postgres";
        public string? Provider { get; set; }

        public bool Migrate { get; set; }

        public string? ConnectionString { get; set; }

        public string? MigrationConnectionString { get; set; }
    }
}
