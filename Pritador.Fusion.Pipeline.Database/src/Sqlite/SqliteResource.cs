/*
 * Exposes a SQLite database as a pipeline resource by passing each query, insert,
 * stored-procedure, metadata and connection-test call to one DatabaseEngine created in the
 * constructor. InitializeAsync registers the IDatabase and IConnectable traits on the resource
 * context, and ConfigureAsync hands the context's resource to the engine. Each operation returns
 * the engine's task directly without awaiting it, so results, exceptions and cancellation reach
 * the caller exactly as the engine produces them.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Database.Sqlite;

public class SqliteResource : IResource, Database.Traits.IDatabase, IConnectable, IAsyncDisposable, IDisposable
{
    public SqliteResource(ILoggerFactory loggerFactory, ILogger<SqliteResource> log)
    {
        // The engine gets its own ThreadPoolTaskScheduler, built with the argument 1 and named
        // after this class, together with the injected logger factory and logger.
        Engine = new(loggerFactory, log, new ThreadPoolTaskScheduler(1, nameof(SqliteResource)));
    }

    /// <summary>
    /// Created once per resource instance and shared by every operation below.
    /// </summary>
    private DatabaseEngine Engine { get; }

    public Task InitializeAsync(IResourceContext context)
    {
        // Traits are registered here, in InitializeAsync, so the context learns which capabilities
        // the resource offers before ConfigureAsync runs.
        context.RegisterTrait<Database.Traits.IDatabase>();
        context.RegisterTrait<IConnectable>();
        
        return Task.CompletedTask;
    }

    public Task ConfigureAsync(IResourceContext context)
    {
        // The engine is configured from the context's resource description rather than from the
        // context itself.
        return Engine.ConfigureAsync(context.Resource);
    }

    public Task<(RecordBatch, int)> QueryParameterizedAsync(DbQueryCommand query, CancellationToken cancellationToken)
    {
        return Engine.QueryParameterizedAsync(query, cancellationToken);
    }

    public Task InsertAsync(ArraySegment<DbInsertCommand> commandBatch, bool storeForward, CancellationToken cancellationToken)
    {
        return Engine.InsertAsync(commandBatch, false, cancellationToken);
    }

    public Task<StoredProcedureResult> CallAsync(DbStoredProcedureCommand command, RecordBatch data, CancellationToken cancellationToken)
    {
        return Engine.CallAsync(command, data, cancellationToken);
    }

    public Task<FetchSqlDefinitionResponse> FetchSqlDefinitionAsync(FetchSqlDefinitionRequest request, CancellationToken cancellationToken)
    {
        return Engine.FetchSqlDefinitionAsync(request, cancellationToken);
    }

    public Task<FetchSchemaResponse> FetchSchemaAsync(CancellationToken cancellationToken)
    {
        return Engine.FetchSchemaAsync(cancellationToken);
    }

    public Task<FetchTableColumnsResponse> FetchTableColumnsAsync(FetchTableColumnOptions fetchTableColumnOptions, CancellationToken cancellationToken)
    {
        return Engine.FetchTableColumnsAsync(fetchTableColumnOptions, cancellationToken);
    }

    public Task<FetchStoredProcedureResponse> FetchStoredProcedureDefinitionAsync(FetchStoredProcedureRequest request, CancellationToken cancellationToken)
    {
        return Engine.FetchStoredProcedureDefinitionAsync(request, cancellationToken);
    }

    public Task<StoredProcedureResult> ExecuteStoredProcedureAsync(TestStoredProcedureRequest request, CancellationToken cancellationToken)
    {
        return Engine.ExecuteStoredProcedureAsync(request, cancellationToken);
    }

    public Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string> configuration, CancellationToken cancellationToken)
    {
        // The configuration dictionary goes straight to the engine, so testing a connection does
        // not depend on ConfigureAsync having run.
        return Engine.TestConnectionAsync(configuration, cancellationToken);
    }

    public void Dispose()
    {
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
