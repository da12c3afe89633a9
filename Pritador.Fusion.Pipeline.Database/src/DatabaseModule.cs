/*
 * Registers this module's pipeline operators, resource kinds and resource handlers with the host.
 * The three SQL operators are keyed under db/sql/. Each of the three database kinds (mssql,
 * sqlite, mysql) gets both a resource type and the shared DatabaseResourceHandler. Registration
 * runs synchronously, so a completed task is returned.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Pipeline.Database.MySql;
using Pritador.Fusion.Pipeline.Database.Operators;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers;
using Pritador.Fusion.Pipeline.Database.Sqlite;
using Pritador.Fusion.Pipeline.Database.SqlServer;

namespace Pritador.Fusion.Pipeline.Database;

[Module("data", "Data", "Query, bulk data transfer, and interaction components for database servers including " +
                       "Microsoft SQL Server, Azure SQL Server, PostgreSQL, MySQL, Oracle DB2, SQLite, etc.",
    "Pritador", "Pritador", null)]
public class DatabaseModule : BaseModule
{
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        context.RegisterPipelineOperator<SqlQueryOperator>("db/sql/query");
        context.RegisterPipelineOperator<SqlInsertOperator>("db/sql/insert");
        context.RegisterPipelineOperator<SqlStoredProcedureOperator>("db/sql/storedprocedure");
        
        // These kind strings are the ones DbContextFactory switches on; a kind registered here
        // without a matching case there is rejected with an ArgumentException.
        context.RegisterResource<SqlServerResource>("database/mssql");
        context.RegisterResource<SqliteResource>("database/sqlite");
        context.RegisterResource<MySqlResource>("database/mysql");
        
        context.RegisterResourceHandler<DatabaseResourceHandler>("database/mssql");
        context.RegisterResourceHandler<DatabaseResourceHandler>("database/sqlite");
        context.RegisterResourceHandler<DatabaseResourceHandler>("database/mysql");
        
        return Task.CompletedTask;
    }
}
