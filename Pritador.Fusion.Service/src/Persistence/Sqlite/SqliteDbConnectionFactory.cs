/*
 * Owns the single SQLite connection that the repositories receive through the Connection property,
 * created from the configured connection string. MigrateAsync applies the service's embedded SQL
 * scripts to that connection, and DisposeAsync releases it. Both run their work on
 * TaskSchedulers.Database.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Service.Options;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public class SqliteDbConnectionFactory : IAsyncDisposable
    {
        private IOptions<DatabasePersistenceOptions> Options
        {
            get;
        }

        /// <summary>
        /// Created once in the constructor and shared by every repository built from this factory;
        /// the factory disposes it.
        /// </summary>
        public SqliteConnection Connection 
        { 
            get; 
        }

        /// <summary>
        /// Each script is read from the assembly's embedded resources and executed in the order
        /// listed, all within one Serializable ExecuteAsync call, with throwOnError set on each.
        /// </summary>
        public async Task MigrateAsync()
        {
            var assembly = typeof(SqliteDbConnectionFactory).Assembly;

            await Connection.ExecuteAsync(ctx =>
            {
                // Resource names have to match the embedded resource path exactly; new scripts go
                // at the end so the existing ones keep running first.
                _ = ctx.Command().FromResource(assembly, "Pritador.Fusion.Service.Resources.Database.Standalone.20240105_Seed.sql")
                    .ExecuteNonQuery(throwOnError: true);

                _ = ctx.Command().FromResource(assembly, "Pritador.Fusion.Service.Resources.Database.Standalone.20240503_LicenseAllocations.sql")
                    .ExecuteNonQuery(throwOnError: true);

                _ = ctx.Command().FromResource(assembly, "Pritador.Fusion.Service.Resources.Database.Standalone.20240701_Flags.sql")
                    .ExecuteNonQuery(throwOnError: true);

                _ = ctx.Command().FromResource(assembly, "Pritador.Fusion.Service.Resources.Database.Standalone.20250619_ClearStates.sql")
                    .ExecuteNonQuery(throwOnError: true);

                _ = ctx.Command().FromResource(assembly, "Pritador.Fusion.Service.Resources.Database.Standalone.20250630_Configuration.sql")
                    .ExecuteNonQuery(throwOnError: true);

                _ = ctx.Command().FromResource(assembly, "Pritador.Fusion.Service.Resources.Database.Standalone.20250724_MaintenanceHistory.sql")
                    .ExecuteNonQuery(throwOnError: true);

                _ = ctx.Command().FromResource(assembly, "Pritador.Fusion.Service.Resources.Database.Standalone.20250826_UserAuth.sql")
                    .ExecuteNonQuery(throwOnError: true);

                _ = ctx.Command().FromResource(assembly, "Pritador.Fusion.Service.Resources.Database.Standalone.20250917_Links.sql")
                    .ExecuteNonQuery(throwOnError: true);

                // The return value only satisfies the callback's result type.
                return true;
            }, IsolationLevel.Serializable, scheduler: TaskSchedulers.Database);
        }

        public SqliteDbConnectionFactory(IOptions<DatabasePersistenceOptions> options)
        {
            Options = options;
            // Only constructs the connection from the options' connection string; nothing here
            // opens it.
            Connection = new SqliteConnection(Options.Value.ConnectionString);
        }

        public async ValueTask DisposeAsync()
        {
            await Connection.DisposeAsync(TaskSchedulers.Database);
        }
    }
}
