using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Infrastructure.Traits.StoreForward;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Pritador.Fusion.Pipeline.Database.Traits;
using Microsoft.Extensions.Logging;
using Orleans.Concurrency;
using System.Collections.Immutable;

namespace Pritador.Fusion.Pipeline.Database.SqlServer
{
    /// <summary>
    /// Resource graining service for SQL Server databases.
    /// </summary>
    [Reentrant]
    public class SqlServerResource : IResource, IResourceService, IDatabase, IStoreForward, IConnectable
    {
        /// <summary>
        /// The class is marked Reentrant, so calls can interleave while one is awaiting; the shared
        /// engine must cope with overlapping queries, inserts and schema reads.
        /// </summary>
        public SqlServerResource(ILoggerFactory loggerFactory, ILogger<SqlServerResource> log)
        {
            // The engine runs on a scheduler built with 1, given the resource's name, so work for
            // this resource is handed to that scheduler and not run straight on the caller's
            // thread.
            Engine = new DatabaseEngine(loggerFactory, log, new Pritador.Fusion.Infrastructure.ThreadPoolTaskScheduler(1, nameof(SqlServerResource)));
        }

        // The database engine
        private DatabaseEngine Engine { get; }

        public Task InitializeAsync(IResourceContext context)
        {
            // Each trait is registered here, before configure and start, so the context can reach
            // this resource through each interface it implements.
            context.RegisterTrait<IConnectable>();
            context.RegisterTrait<IDatabase>();
            context.RegisterTrait<IStoreForward>();
            context.RegisterTrait<IResourceService>();

            return Task.CompletedTask;
        }

        public Task ConfigureAsync(IResourceContext context)
        {
            // Configuration is handed to the engine as the context's Resource.
            return Engine.ConfigureAsync(context.Resource);
        }

        public async Task StartAsync()
        {
            await Engine.StartAsync();
        }

        public async Task StopAsync()
        {
            await Engine.StopAsync();
        }

        /// <summary>
        /// Queries data through parameterized query.
        /// </summary>
        /// <param name="query">The database query command</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>An arrow array batch that may be empty if no data matched the criteria.</returns>
        [Licensable]
        public Task<(Apache.Arrow.RecordBatch output, int rowsProcessed)> QueryParameterizedAsync(DbQueryCommand query, CancellationToken cancellationToken)
        {
            return Engine.QueryParameterizedAsync(query, cancellationToken);
        }

        /// <summary>
        /// Inserts a batch through parameterized query.
        /// </summary>
        /// <param name="commandBatch">The batch commands to insert.</param>
        /// <param name="cancellationToken">The cancellation token</param>
        [Licensable]
        public Task InsertAsync(ArraySegment<DbInsertCommand> commandBatch, bool storeForward, CancellationToken cancellationToken)
        {
            // When storeForward is set the engine is given the choice to hold the batch and send
            // it later; its state is read through GetStoreForwardStateAsync and cleared through
            // PurgeStoreForwardAsync.
            return Engine.InsertAsync(commandBatch, storeForward, cancellationToken);
        }

        /// <summary>
        /// Calls a defined stored procedure.
        /// </summary>
        /// <param name="command">The stored procedure call command</param>
        /// <param name="data">The data passed to the stored procedure.</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>An arrow array batch that may be empty if no data matched the criteria.</returns>
        [Licensable]
        public Task<StoredProcedureResult> CallAsync(DbStoredProcedureCommand command, Apache.Arrow.RecordBatch data, CancellationToken cancellationToken)
        {
            return Engine.CallAsync(command, data, cancellationToken);
        }

        /// <summary>
        /// Gets the current store forwarding operation state.
        /// </summary>
        public Task<StoreForwardState> GetStoreForwardStateAsync()
        {
            return Engine.GetStoreForwardStateAsync();
        }

        /// <summary>
        /// Purges anything stored in durable storage
        /// </summary>
        public Task PurgeStoreForwardAsync()
        {
            // Purging clears whatever the engine holds in durable storage for later sending.
            return Engine.PurgeStoreForwardAsync();
        }


        /// <summary>
        /// Fetches the SQL definition for a function, stored proc, view or table
        /// </summary>
        /// <param name="request">The SQL definition request.</param>
        /// <param name="cancellationToken">The cancellation token</param>
        [Licensable]
        public Task<FetchSqlDefinitionResponse> FetchSqlDefinitionAsync(FetchSqlDefinitionRequest request, CancellationToken cancellationToken)
        {
            return Engine.FetchSqlDefinitionAsync(request, cancellationToken);
        }

        /// <summary>
        /// Fetches all available objects belonging to a database as a schema.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token</param>
        [Licensable]
        public Task<FetchSchemaResponse> FetchSchemaAsync(CancellationToken cancellationToken)
        {
            return Engine.FetchSchemaAsync(cancellationToken);
        }

        /// <summary>
        /// Fetches available operator columns for a defined schema.
        /// </summary>
        /// <param name="fetchTableColumnOptions">The fetch options for schema.</param>
        /// <param name="cancellationToken">The cancellation token</param>
        [Licensable]
        public Task<FetchTableColumnsResponse> FetchTableColumnsAsync(FetchTableColumnOptions fetchTableColumnOptions, CancellationToken cancellationToken)
        {
            return Engine.FetchTableColumnsAsync(fetchTableColumnOptions, cancellationToken);
        }


        /// <summary>
        /// Fetches the Stored Procedure Definition
        /// </summary>
        /// <param name="request">The fetch stored procedure request.</param>
        /// <param name="cancellationToken">The cancellation token</param>
        [Licensable]
        public Task<FetchStoredProcedureResponse> FetchStoredProcedureDefinitionAsync(FetchStoredProcedureRequest request, CancellationToken cancellationToken)
        {
            return Engine.FetchStoredProcedureDefinitionAsync(request, cancellationToken);
        }

        /// <summary>
        /// Executes a stored procedure.
        /// </summary>
        /// <param name="request">The test stored procedure request.</param>
        /// <param name="cancellationToken">The cancellation token</param>
        [Licensable]
        public Task<StoredProcedureResult> ExecuteStoredProcedureAsync(TestStoredProcedureRequest request, CancellationToken cancellationToken)
        {
            return Engine.ExecuteStoredProcedureAsync(request, cancellationToken);
        }

        /// <summary>
        /// The configuration dictionary is passed straight to the engine, so a connection can be
        /// tested with settings other than the ones this resource was configured with.
        /// </summary>
        [Licensable]
        public async Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string> configuration, CancellationToken cancellationToken)
        {
            return await Engine.TestConnectionAsync(configuration, cancellationToken);
        }


        #region IDisposable

        /// <summary>
        /// The engine is not disposed here; its lifetime ends through StopAsync.
        /// </summary>
        public void Dispose()
        {
        }

        public ValueTask DisposeAsync()
        {
            // The async form only calls Dispose and completes at once, so both forms behave the
            // same.
            this.Dispose();
            return ValueTask.CompletedTask;
        }

        #endregion
    }
}
