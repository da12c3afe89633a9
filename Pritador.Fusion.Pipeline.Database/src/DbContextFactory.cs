/*
 * Builds an IDbContext for a database resource by switching on its kind string and reading the
 * matching configuration type. Each Create method parses the configured connection string through
 * the provider's builder. It then builds a private dependency-injection container that holds the
 * context, the shared logger factory and a FluentMigrator runner bound to the same connection
 * string, and resolves the context from it. TestConnectAsync opens the connection and disposes the
 * context if that fails. ConnectAsync only constructs the context and maps a null-reference
 * failure to a "not configured" API error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Pipeline.Database.MySql;
using Pritador.Fusion.Pipeline.Database.Operators;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers;
using Pritador.Fusion.Pipeline.Database.Sqlite;
using Pritador.Fusion.Pipeline.Database.SqlServer;
using FluentMigrator.Runner;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Pritador.Fusion.Pipeline.Database;

public class DbContextFactory : IDbContextFactory
{
    private ILoggerFactory LoggerFactory { get; }

    public DbContextFactory(ILoggerFactory loggerFactory)
    {
        LoggerFactory = loggerFactory;
    }
    
    /// <summary>
    /// Reads the provider configuration from the supplied dictionary, wrapped in a
    /// TestConnectionRequest, instead of from resource.Configuration.
    /// </summary>
    public async Task<IDbContext> TestConnectAsync(Resource resource, IDictionary<string, string> config,
        CancellationToken cancellationToken)
    {
        IDbContext context;
        
        switch (resource.Kind)
        {
            case "database/mssql":
            {
                var testConnectionRequest = config.GetConfiguration<TestConnectionRequest<SqlResourceConfiguration>>();
                context = CreateSqlServerContext(resource, testConnectionRequest!.Config);
                break;
            }
            
            case "database/sqlite":
            {
                var testConnectionRequest = config.GetConfiguration<TestConnectionRequest<SqliteConfiguration>>();
                context = CreateSqliteContext(resource, testConnectionRequest!.Config);
                break;
            }
            
            case "database/mysql":
            {
                var testConnectionRequest = config.GetConfiguration<TestConnectionRequest<MySqlConfiguration>>();
                context = CreateMySqlContext(resource, testConnectionRequest!.Config);
                break;
            }
            
            default:
                throw new ArgumentException($"Did not expect SQL resource type '{resource.Kind}'");
        }

        // The context is created outside the try, so only a failure while connecting reaches the
        // cleanup below; on success the caller owns the connected context and must dispose it.
        try
        {
            await context.ConnectAsync(cancellationToken);

            return context;
        }
        catch
        {
            // The context is disposed before rethrowing so its connection resources are released;
            // the bare throw keeps the original exception and stack.
            await context.DisposeAsync();
            throw;
        }
    }
    
    /// <summary>
    /// Unlike TestConnectAsync, this builds the context from the resource's saved configuration and
    /// returns it without calling ConnectAsync; a configuration that reads as null falls back to
    /// default settings.
    /// </summary>
    public async Task<IDbContext> ConnectAsync(Resource resource, CancellationToken cancellationToken)
    {
        var configuration = resource.Configuration;
        IDbContext? context = null;
        try
        {
            switch (resource.Kind)
            {
                case "database/mssql":
                {
                    var config = configuration.GetConfiguration<SqlResourceConfiguration>();
                    context = CreateSqlServerContext(resource, config ?? new());
                    break;
                }
                    
                case "database/sqlite":
                {
                    var config = configuration.GetConfiguration<SqliteConfiguration>();
                    context = CreateSqliteContext(resource, config ?? new());
                    break;
                }
                
                case "database/mysql":
                {
                    var config = configuration.GetConfiguration<MySqlConfiguration>();
                    context = CreateMySqlContext(resource, config ?? new());
                    break;
                }

                default:
                    throw new ArgumentException($"Did not expect SQL resource type '{resource.Kind}'");
            }
        }
        catch (NullReferenceException)
        {
            // Any NullReferenceException raised while reading the configuration or creating the
            // context is reported as the API error with code 00003; other exceptions, including
            // the ArgumentException for an unknown kind, propagate unchanged.
            if (context is not null)
                await context.DisposeAsync();
            
            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message("Resource is not configured")
                .Code("00003"));
        }
        
        
        return context;
    }

    private SqliteDbContext CreateSqliteContext(Resource resource, SqliteConfiguration configuration)
    {
        // A null ConnectionString uses the built-in defaults (read-write-create mode, foreign keys
        // on, pooling on); an explicit DataSource is kept, otherwise the path from
        // GetDefaultStorageFilePath is filled in.
        static string BuildConnectionString(Guid resourceId, SqliteConfiguration config)
        {
            var sqliteBuilder = new SqliteConnectionStringBuilder(config.ConnectionString ??
                                                                  "Mode=ReadWriteCreate;Cache=Default;Foreign Keys=true;Recursive Triggers=false;Pooling=true;Default Timeout=30");
            sqliteBuilder.DataSource = !string.IsNullOrWhiteSpace(sqliteBuilder.DataSource) ?
                sqliteBuilder.DataSource : GetDefaultStorageFilePath(config, resourceId);
            return sqliteBuilder.ToString();
        }

        if (configuration is null)
            configuration = new();
        
        var connectionString = BuildConnectionString(resource.Id, configuration);
        // Unlike the other providers, the SQLite container also holds the configuration, the
        // resource and a dedicated ThreadPoolTaskScheduler instance as singletons, so the
        // container can supply them when it builds the context.
        return new ServiceCollection()
            .AddSingleton<SqliteDbContext>()
            .AddSingleton(configuration)
            .AddSingleton(resource)
            .AddSingleton<TaskScheduler>(new ThreadPoolTaskScheduler(1, "SqliteDbContext"))
            .AddFluentMigratorCore()
            .AddSingleton(LoggerFactory)
            .ConfigureRunner(x => x
                .WithGlobalConnectionString(connectionString)
                .AddSQLite())
            .BuildServiceProvider()
            .GetRequiredService<SqliteDbContext>();
    }
    
    private SqlServerContext CreateSqlServerContext(Resource resource, SqlResourceConfiguration configuration)
    {
        // Round-tripping through SqlConnectionStringBuilder normalizes the text and rejects
        // unknown keywords before any container is built.
        var connectionBuilder = new SqlConnectionStringBuilder(configuration.ConnectionString);
        
        var connectionString = connectionBuilder.ToString();
        var context = new ServiceCollection()
            .AddSingleton<SqlServerContext>()
            .AddFluentMigratorCore()
            .AddSingleton(LoggerFactory)
            .ConfigureRunner(x => x
                .WithGlobalConnectionString(connectionString)
                .AddSqlServer())
            .BuildServiceProvider()
            .GetRequiredService<SqlServerContext>();
        // The same normalized string goes to the context and to the FluentMigrator runner, so
        // queries and migrations target one database.
        context.ConnectionString = connectionString;
        return context;
    }
    
    private MySqlDbContext CreateMySqlContext(Resource resource, MySqlConfiguration configuration)
    {
        // Object initializers run after the constructor parses the string, so AllowLoadLocalInfile
        // is forced on whatever the configured string says.
        var connectionBuilder = new MySqlConnectionStringBuilder(configuration.ConnectionString)
        {
            AllowLoadLocalInfile = true
        };
        
        var connectionString = connectionBuilder.ToString();
        var context = new ServiceCollection()
            .AddSingleton<MySqlDbContext>()
            .AddFluentMigratorCore()
            .AddSingleton(LoggerFactory)
            .ConfigureRunner(x => x
                .WithGlobalConnectionString(connectionBuilder.ToString())
                .AddMySql5())
            .BuildServiceProvider()
            .GetRequiredService<MySqlDbContext>();
        context.ConnectionString = connectionString;
        return context;
    }
    
    /// <summary>
    /// Example: with no StorageFilename, the resource id is written as 32 hex digits without
    /// dashes, and a name "a/b" becomes "a_b". Either name is placed in the resource's data
    /// directory and gets ".db" appended unless a file already exists there or the name already
    /// ends in ".db".
    /// </summary>
    private static string GetDefaultStorageFilePath(SqliteConfiguration config, Guid resourceId)
    {
        // The storage filename for SQLite resource configurations are optional, and in its
        // absence we fallback on the resource ID.
        var filename = string.IsNullOrWhiteSpace(config.StorageFilename)
            ? resourceId.ToString().Replace("-", "")
            : config.StorageFilename;
        
        // Make sure that the final file name will be Windows-safe.
        filename = string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        var file = Path.Combine(AppInfo.GetResourceDataDirectory(resourceId), filename);
        
        
        // string.Equals here is ordinal and case-sensitive, so "data.DB" with no existing file
        // becomes "data.DB.db".
        var hasExtension = File.Exists(file) || (Path.GetExtension(filename)?.Equals(".db") ?? false);
        if (!hasExtension)
        {
            // If the file ends with .db it should be accepted without any additional modifications.
            // Otherwise, test if the file exists first and give it a .db extension if it doesn't.
            file += ".db";
        }

        return file;
    }

}
