/*
 * Four read-only lookups (SQL definition, schema, table columns, stored procedure definition) all
 * follow one pattern: delegate to the shared database context, wrap the result in a response
 * object, and translate failures. Cancellation and existing API exceptions pass through unchanged.
 * Database context errors are logged and rethrown as API exceptions carrying the context's
 * displayable message. Any other error is logged and rethrown with its raw message. None of these
 * paths attach the inner exception, unlike the insert and query paths. The context is only
 * assigned in ConfigureAsync, so that call must happen before any of these lookups.
 */
using Polly;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

namespace Pritador.Fusion.Pipeline.Database;
using Pritador.Fusion.Pipeline.Database.Traits;

internal partial class DatabaseEngine : IDatabase
{
    /// <see cref="IDatabase.FetchSqlDefinitionAsync"/>
    public async Task<FetchSqlDefinitionResponse> FetchSqlDefinitionAsync(FetchSqlDefinitionRequest request, CancellationToken cancellationToken)
    {
        // Catch clauses are tried in order, so cancellation and API exceptions must come before
        // the general Exception clause; otherwise they would be logged and rewrapped.
        try
        {
            // The definition is returned as-is, with no null substitution, unlike the collection
            // results in the other lookups.
            var result = await Database.FetchSqlDefinitionAsync(request, cancellationToken);

            return new FetchSqlDefinitionResponse
            {
                Result = result
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (ApiException) { throw; }
        catch (DbContextException x)
        {
            Log.LogError(x, "Encountered a SQL error while fetching a SQL definition.");

            // GetDisplayableMessage supplies the text shown to callers, and only the message and
            // code are kept.
            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.GetDisplayableMessage())
                .Code("00000"));
        }
        catch (Exception x)
        {
            // Errors that did not come from the context keep only their own Message text after
            // wrapping.
            Log.LogError(x, "Encountered an unexpected error while fetching a SQL definition.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.Message)
                .Code("00000"));
        }
    }

    /// <see cref="IDatabase.FetchSchemaAsync"/>
    public async Task<FetchSchemaResponse> FetchSchemaAsync(CancellationToken cancellationToken)
    {
        try
        {
            var tables = await Database.FetchSchemaAsync(cancellationToken);

            // A null table list becomes an empty collection, so callers never need to null-check
            // Tables.
            return new FetchSchemaResponse
            {
                Tables = tables ?? []
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (ApiException) { throw; }
        catch (DbContextException x)
        {
            Log.LogError(x, "Encountered a SQL error while fetching the database schema.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.GetDisplayableMessage())
                .Code("00000"));
        }
        catch (Exception x)
        {
            Log.LogError(x, "Encountered an unexpected error while fetching the database schema.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.Message)
                .Code("00000"));
        }
    }

    /// <see cref="IDatabase.FetchTableColumnsAsync"/>
    public async Task<FetchTableColumnsResponse> FetchTableColumnsAsync(FetchTableColumnOptions fetchTableColumnOptions, CancellationToken cancellationToken)
    {
        try
        {
            // The options object is passed through untouched, and column selection happens
            // entirely inside the context.
            var columns = await Database.FetchTableColumnsAsync(fetchTableColumnOptions, cancellationToken);

            return new FetchTableColumnsResponse
            {
                Columns = columns ?? []
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (ApiException) { throw; }
        catch (DbContextException x)
        {
            Log.LogError(x, "Encountered a SQL error while fetching a table schema.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.GetDisplayableMessage())
                .Code("00000"));
        }
        catch (Exception x)
        {
            Log.LogError(x, "Encountered an unexpected error while fetching a table schema.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.Message)
                .Code("00000"));
        }
    }

    /// <see cref="IDatabase.FetchStoredProcedureDefinitionAsync"/>
    public async Task<FetchStoredProcedureResponse> FetchStoredProcedureDefinitionAsync(FetchStoredProcedureRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var parameters = await Database.FetchStoredProcedureDefinitionAsync(request, cancellationToken);

            // Schema and procedure name are echoed from the request rather than read from the
            // database, so the response still identifies the procedure when no parameters come
            // back.
            return new FetchStoredProcedureResponse
            {
                Parameters = parameters ?? [],
                Schema = request.Name.Schema,
                StoredProcedureName = request.Name.Name
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (ApiException) { throw; }
        catch (DbContextException x)
        {
            Log.LogError(x, "Encountered a SQL error while fetching a stored procedure definition.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.GetDisplayableMessage())
                .Code("00000"));
        }
        catch (Exception x)
        {
            Log.LogError(x, "Encountered an unexpected error while fetching a stored procedure definition.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.Message)
                .Code("00000"));
        }
    }
}
