/*
 * Manages one configured database resource: a live database context, plus an optional
 * store-and-forward engine backed by a per-resource SQLite file. The lifecycle is ConfigureAsync
 * (store the resource, connect, copy store-and-forward options), then StartAsync (build and start
 * the engine), then StopAsync (cancel, wait, dispose). Whether StoreForward is non-null decides if
 * inserts and stored procedure calls are queued or written straight through. Direct inserts get
 * one retry that first creates or alters the destination table. TestConnectionAsync opens a
 * temporary context with new settings and reports most failures in its result instead of throwing.
 */
using Polly;
using Apache.Arrow;
using Microsoft.Extensions.Logging;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Infrastructure.Traits.StoreForward;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Pritador.Fusion.Pipeline.Database.StoreForward;
using Pritador.Fusion.Pipeline.Database.Traits;
using Pritador.StoreForward;
using Pritador.StoreForward.Cache;
using Pritador.StoreForward.Options;
using System.Text.Json;
using StoreForwardState = Pritador.Fusion.Infrastructure.Traits.StoreForward.StoreForwardState;
using static Pritador.Fusion.Pipeline.Database.DatabaseEngine;

namespace Pritador.Fusion.Pipeline.Database;

/// <summary>
/// Database transfer handler implementation
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="DatabaseEngine"/>
/// </remarks>
/// <param name="loggerFactory">Logger factory</param>
/// <param name="log">Logger</param>
/// <param name="taskScheduler">Task scheduler</param>
internal partial class DatabaseEngine
    (ILoggerFactory loggerFactory, ILogger log, TaskScheduler taskScheduler) : IDatabase
{
    /// <summary>
    /// Exposed as a property so the other partial files log through the same injected logger.
    /// </summary>
    protected ILogger Log => log;
    /// <summary>
    /// Null until StartAsync and again after StopAsync; its presence is what switches CallAsync and
    /// InsertAsync to queuing.
    /// </summary>
    protected StoreForwardEngine<DbCommand>? StoreForward { get; set; } = null;
    /// <summary>
    /// A single options instance lives for the engine's lifetime. ConfigureAsync copies values into
    /// it, and CreateStoreForwardEngine passes this same instance to each new engine.
    /// </summary>
    protected StoreForwardOptions StoreForwardOptions { get; set; } = new StoreForwardOptions();

    /// <summary>
    /// Connected resource
    /// </summary>
    protected Resource? Resource { get; set; } = null;

    /// <summary>
    /// Database context factory
    /// </summary>
    private IDbContextFactory ContextFactory { get; } = new DbContextFactory(loggerFactory);

    /// <summary>
    /// The database context
    /// </summary>
    private IDbContext? Database { get; set; }

    /// <summary>
    /// Created together with StoreForward in StartAsync; StopAsync cancels it, disposes it and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? CancellationTokenSource { get; set; }
    /// <summary>
    /// Handed to the SQLite cache when the store-and-forward engine is built.
    /// </summary>
    private TaskScheduler TaskScheduler { get; } = taskScheduler;
    private Task? EngineTask { get; set; } = null;

    /// <summary>
    /// Creates the store and forward engine instance using environment properties
    /// </summary>
    /// <param name="id">The owner resource</param>
    private StoreForwardEngine<DbCommand> CreateStoreForwardEngine(Guid id)
    {
        // Ensure the directory exists, create it if not
        Directory.CreateDirectory(AppInfo.GetResourceDataDirectory(id));

        // Build the connection string
        var databasePath = Path.Combine(AppInfo.GetResourceDataDirectory(id), "storeforward.db");
        // Each resource id gets its own directory and storeforward.db file, so queues for
        // different resources never share a database. The directory is created first because
        // SQLite needs the folder to exist before it can open the file.
        var connectionString = $"Data Source={databasePath}";

        // Create the cache
        var cache = new SqliteCache<DbCommand>(connectionString, TaskScheduler);

        // Create the provider
        var provider = new DbStoreForwardResolver(this);

        // The resolver is given this engine instance, and the system clock and the shared options
        // are passed alongside the cache.
        return new StoreForwardEngine<DbCommand>(TimeProvider.System, Log, cache, provider, StoreForwardOptions);
    }

    /// <see cref="IStoreForward.ConfigureAsync"/>
    public async Task ConfigureAsync(Resource resource)
    {
        // Keep the resource for future reference
        Resource = resource;
        // The context is connected with CancellationToken.None, so configuration cannot be
        // cancelled part way; each call replaces Database with a fresh context.
        Database = await ContextFactory.ConnectAsync(Resource, CancellationToken.None);

        // If the configuration doesn't appear, it's probably a transit record
        var configuration = Resource.Configuration.GetConfiguration<StoreForwardOptions>("storeForward");
        // With no storeForward section, the method returns after connecting, so Database and
        // Resource are set but the options keep their earlier values.
        if (configuration == null)
        {
            return;
        }

        // Values are copied into the existing instance rather than replacing it, so an engine
        // created by a later StartAsync picks them up.
        StoreForwardOptions.CopyFrom(configuration);
    }

    /// <see cref="IDatabase.QueryParameterizedAsync"/>
    public async Task<(RecordBatch output, int rowsProcessed)> QueryParameterizedAsync(DbQueryCommand query, CancellationToken cancellationToken)
    {
        try
        {
            // Returns the Arrow output batch together with the processed row count from the
            // context unchanged.
            return await Database.QueryParameterizedAsync(query, cancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch (ApiException) { throw; }
        catch (DbContextException x)
        {
            Log.LogError(x, "Encountered a SQL error while executing a SQL call.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.GetDisplayableMessage())
                .Code("00000")
                .WithException(x));
        }
        catch (Exception x)
        {
            Log.LogError(x, "Encountered an unexpected error while executing a SQL call.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.Message)
                .Code("00000"));
        }
    }

    /// <see cref="IDatabase.InsertAsync"/>
    public async Task InsertAsync(ArraySegment<DbInsertCommand> commands, bool storeForward, CancellationToken cancellationToken)
    {
        // Both paths need a configured resource; this check runs before the store-and-forward
        // decision.
        if (Resource == null)
        {
            throw new InvalidOperationException();
        }

        // We don't offer discounts for bulk operations
        if (StoreForward is not null && storeForward)
        {
            // Each command is ingested separately with its own cost and row count; the actions
            // IngestAsync returns are not collected.
            foreach (var command in commands)
            {
                await StoreForward.IngestAsync(command,
                    command.Data.EstimateStorageCost(),
                    command.Data.Length,
                    cancellationToken);
            }
        }
        else
        {
            // The policy allows one retry for TableNotFound or MissingColumnMapping. Before
            // retrying, the handler creates or alters the table, then the whole segment is
            // inserted again. For example, the first attempt fails with TableNotFound,
            // CreateTableAsync runs, and the insert is repeated; if the second attempt fails too,
            // its exception reaches the catch clauses below.
            try
            {
                // Only retrying this block because it involves creating a table or modifying the schema of a table
                // We don't include the insert call as retrying produces spurious failures and the existing error handling works fine
                await Policy
                    .Handle<DbContextException>(ex => ex.ErrorCode == DbContextErrorCode.TableNotFound)
                    .Or<DbContextException>(ex => ex.ErrorCode == DbContextErrorCode.MissingColumnMapping)
                    .RetryAsync(1, async (ex, _) =>
                    {
                        // Create the table if it does not exist
                        if (ex is DbContextException dbcx && !storeForward)
                        {
                            // This branch runs only when storeForward is false. If the caller
                            // asked for store-and-forward but no engine was running, schema
                            // changes are skipped and the retry repeats the insert unchanged. The
                            // table shape is taken from the first command only.
                            var command = commands.First();

                            switch (dbcx.ErrorCode)
                            {
                                // The destination table does not exist
                                case DbContextErrorCode.TableNotFound:
                                    // CreateTableAsync does nothing unless the command's
                                    // synchronization action is "create", and in that case the
                                    // retry simply repeats the insert.
                                    await CreateTableAsync(Database, command, cancellationToken);
                                    break;

                                // The destination table lacks columns for some of the fields
                                case DbContextErrorCode.MissingColumnMapping:
                                    // AlterSchemaAsync is gated by the same "create" action as
                                    // table creation.
                                    await AlterSchemaAsync(Database, command, cancellationToken);
                                    break;
                            }
                        }
                    })
                    .ExecuteAsync(async () =>
                    {
                        // The whole segment goes to the context in one call, so a retry re-inserts
                        // every command.
                        await Database.InsertAsync(commands, cancellationToken);
                    });
            }
            catch (OperationCanceledException) { throw; }
            catch (ApiException) { throw; }
            catch (DbContextException x)
            {
                Log.LogError(x, "Encountered a SQL error while executing an insert query.");

                // The insert and query paths attach the inner exception, so operators can route
                // by its error code.
                throw ApiExceptionFactory.CreateNew(builder => builder
                    .Message(x.GetDisplayableMessage())
                    .Code("00000")
                    .WithException(x));
            }
            catch (Exception x)
            {
                // Unexpected errors keep only their message, without the inner exception.
                Log.LogError(x, "Encountered an unexpected error while executing an insert query.");

                throw ApiExceptionFactory.CreateNew(builder => builder
                    .Message(x.Message)
                    .Code("00000"));
            }
        }
    }

    /// <summary>
    /// Alter existing table to match the current schema
    /// </summary>
    /// <param name="database">Database connection</param>
    /// <param name="command">Database command</param>
    /// <param name="cancellationToken">User cancellation token</param>
    private async Task AlterSchemaAsync(IDbContext database, DbInsertCommand command, CancellationToken cancellationToken)
    {
        // Null synchronization options also return here, because the null-conditional access
        // yields null, which is not equal to "create".
        if (command.SchemaSynchronizationOptions?.Action != "create")
        {
            return;
        }

        var tableColumns = await database.FetchTableColumnsAsync(new FetchTableColumnOptions(command.InsertOptions.DestinationTable), cancellationToken);

        if (tableColumns == null)
        {
            // An exception thrown inside the retry handler propagates out of the policy to
            // InsertAsync's handlers instead of triggering another retry.
            throw new DbContextException(DbContextErrorCode.TableNotFound, "Table not found when attempting to alter schema");
        }

        // Flatten for easy searching
        var columnNames = tableColumns.Select(x => x.Name);

        // Identify missing columns
        var missingColumns = new Schema(
            command.Data.Schema.Fields
                .Where(x => !columnNames.Contains(x.Key))
                .Select(x => x.Value),
            null
        );

        // Is timestamp present?
        var timestampPresent = columnNames.Any(x => x == "Timestamp");

        // The table already exists, so no identity key is added. A timestamp column is added only
        // when requested and no column literally named Timestamp is present.
        var schemaSynchronizationOptions = new DbSchemaSynchronizationOptions
        {
            Table = command.InsertOptions.DestinationTable,
            ForceNulls = command.SchemaSynchronizationOptions.ForceNulls,
            CreateIdentityKey = false,
            CreateTimestampColumn = command.SchemaSynchronizationOptions.CreateTimestampColumn && !timestampPresent,
            TimestampColumnName = command.SchemaSynchronizationOptions.TimestampColumnName
        };

        // Only the missing fields are sent, so existing columns are left as they are.
        await database.AlterSchemaAsync(missingColumns, schemaSynchronizationOptions, cancellationToken);
    }

    /// <summary>
    /// Create a new table to match the current schema
    /// </summary>
    /// <param name="database">Database destination engine</param>
    /// <param name="command">Database command</param>
    /// <param name="cancellationToken">User cancellation token</param>
    private async Task CreateTableAsync(IDbContext database, DbInsertCommand command, CancellationToken cancellationToken)
    {
        // The same "create" gate as AlterSchemaAsync applies; other actions leave the missing
        // table in place.
        if (command.SchemaSynchronizationOptions?.Action != "create")
        {
            return;
        }

        try
        {
            // Unlike the alter path, the identity key and timestamp settings are passed through
            // exactly as requested.
            var schemaSynchronizationOptions = new DbSchemaSynchronizationOptions
            {
                Table = command.InsertOptions.DestinationTable,
                ForceNulls = command.SchemaSynchronizationOptions.ForceNulls,
                CreateIdentityKey = command.SchemaSynchronizationOptions.CreateIdentityKey,
                CreateTimestampColumn = command.SchemaSynchronizationOptions.CreateTimestampColumn,
                TimestampColumnName = command.SchemaSynchronizationOptions.TimestampColumnName
            };

            // The full schema of the batch's data defines the new table.
            await database.CreateTableAsync(command.Data.Schema, schemaSynchronizationOptions, cancellationToken);

            Log.LogInformation("Created table <{0}>", command.InsertOptions.DestinationTable.Name);
        }
        catch (DbContextException x)
        {
            Log.LogError(x, "Failed to create table: {0}", x.GetDisplayableMessage());
            // A bare throw keeps the original exception, so InsertAsync still catches it as a
            // DbContextException.
            throw;
        }
    }

    /// <see cref="IStoreForward.GetStoreForwardStateAsync"/>
    public Task<StoreForwardState> GetStoreForwardStateAsync()
    {
        // Throws when StartAsync has not run or after StopAsync has cleared the engine.
        if (StoreForward == null)
        {
            throw new InvalidOperationException();
        }

        var state = StoreForward.State;

        // Returns an already-completed task built from a snapshot of the engine's state. The
        // quarantined count is always reported as zero here.
        return Task.FromResult(new StoreForwardState
        {
            ForwardDataOut = state.ForwardBytesWritten,
            ForwardErrorCount = state.ForwardErrorCount,
            ForwardRecordsDropped = state.ForwardRecordsDropped,
            ForwardRecordsOut = state.ForwardRecordsWritten,
            ForwardRecordsQuarantined = 0,
            // Memory cache
            MemoryCacheEnabled = state.MemoryCache.Options.Enabled,
            MemoryCacheCapacity = state.MemoryCache.Options.MaximumCapacity,
            MemoryCacheUsed = state.MemoryCache.Statistics.RecordSize,
            // Persistent cache
            PersistentCacheEnabled = state.PersistentCache.Options.Enabled,
            PersistentCacheCapacity = state.PersistentCache.Options.MaximumCapacity,
            PersistentCacheUsed = state.PersistentCache.Statistics.RecordSize,
            // Record counts
            MemoryCacheRecordCount = state.MemoryCache.Statistics.RecordCount,
            PersistentCacheRecordCount = state.PersistentCache.Statistics.RecordCount
        });
    }

    /// <see cref="IStoreForward.PurgeStoreForwardAsync"/>
    public Task PurgeStoreForwardAsync()
    {
        // Purging without a running engine is a silent no-op.
        if (StoreForward is null)
        {
            return Task.CompletedTask;
        }

        StoreForward.Purge();

        return Task.CompletedTask;
    }

    /// <see cref="IStoreForward.StartAsync"/>
    public Task StartAsync()
    {
        // Without a configured resource there is no id for the data directory, so starting
        // silently does nothing.
        if (Resource is null)
        {
            return Task.CompletedTask;
        }

        // A second StartAsync leaves the running engine alone.
        if (StoreForward is not null)
        {
            return Task.CompletedTask;
        }

        // The token source must exist before Start so that StopAsync can later cancel the same
        // token.
        CancellationTokenSource = new CancellationTokenSource();
        StoreForward = CreateStoreForwardEngine(Resource.Id);
        StoreForward.Start(CancellationTokenSource.Token);

        return Task.CompletedTask;
    }

    /// <see cref="IStoreForward.StopAsync"/>
    public async Task StopAsync()
    {
        // Stopping an engine that was never started, or is already stopped, returns immediately.
        if (StoreForward == null)
        {
            return;
        }

        if (CancellationTokenSource == null)
        {
            return;
        }

        try
        {
            // Cancelling first tells the engine to wind down. WaitUntilComplete then blocks the
            // calling thread until the engine finishes.
            await CancellationTokenSource.CancelAsync();
            StoreForward.WaitUntilComplete();
        }

        catch (OperationCanceledException)
        {
            // ignore
        }

        catch (Exception x)
        {
            Log.LogError(x, "Error stopping database engine");
        }

        finally
        {
            // The finally block runs even when waiting fails, so the engine and token source are
            // always disposed and cleared, which lets StartAsync build a fresh engine.
            EngineTask = null;

            StoreForward.Dispose();
            StoreForward = null;

            CancellationTokenSource.Dispose();
            CancellationTokenSource = null;
        }
    }

    /// <see cref="IConnectable.TestConnectionAsync"/>
    public async Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string> configuration, CancellationToken cancellationToken)
    {
        // Only ApiException escapes this method; every other failure is returned as an
        // unsuccessful result.
        try
        {
            // If we didn't ever configure, no connection exists
            if (Resource == null)
            {
                // This exception is caught by the ApiException clause and rethrown, rather than
                // being turned into a result.
                throw new ApiExceptionBuilder()
                    .Code("00002")
                    .Message("Resource configuration not provided")
                    .Build();
            }

            // Use the updated configuration
            var updatedResource = new Resource(Resource.Id, Resource.Name, Resource.Kind, Resource.Version,
                Resource.DateCreated, Resource.DateLastModified, configuration);

            // Create a test connection
            var database = await ContextFactory.ConnectAsync(updatedResource, cancellationToken);
            // The temporary context is disposed whether ConnectAsync succeeds or throws.
            try
            {
                await database.ConnectAsync(cancellationToken);

                return new TestConnectionResult
                {
                    Success = true,
                    Errors = [] // Empty array since there are no errors in this instance
                };
            }
            finally
            {
                if (database != null)
                {
                    await database.DisposeAsync();
                }
            }
        }
        catch (ApiException)
        {
            throw;
        }
        catch (DbContextException x)
        {
            // Context errors are reported with code 00002 and their displayable message.
            Log.LogError(x, "Error connecting to database");
            return new TestConnectionResult
            {
                Success = false,
                Errors =
                [
                    new ApiError("00002", x.GetDisplayableMessage())
                ]
            };
        }
        catch (ArgumentException x)
        {
            // Argument errors are reported with code 00003, and the exception text is appended to
            // a fixed explanation.
            Log.LogError(x, "Invalid SQL parameter");
            return new TestConnectionResult
            {
                Success = false,
                Errors =
                [
                    new ApiError("00003", "Connection string is invalid or one or more configuration pairs contains invalid data: " + x.Message)
                ]
            };
        }
        catch (Exception x)
        {
            // Any other error, including cancellation, becomes code 00000 with a generic message
            // that leaves out the exception text.
            Log.LogError(x, "Unexpected database error");
            return new TestConnectionResult
            {
                Success = false,
                Errors =
                [
                    new ApiError("00000", "Unexpected error. Please try again.")
                ]
            };
        }
    }
}
