/*
 * Serves the database resource's named commands. The constructor binds eight command names to
 * private handlers, and each handler pulls the resource's IDatabase or IConnectable trait from the
 * command context and delegates the work to it. Handlers differ in how a failure reaches the
 * caller: checkTableExists and testQuery report errors in a Success=false response,
 * fetchStoredProcedure and testStoredProcedure turn exceptions into ApiExceptions tied to the
 * resource, and the fetch handlers log and rethrow. Query and stored procedure results are
 * returned as base64 text. The logger is the only instance state.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Pritador.Fusion.Pipeline.Database.Traits;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers;

public class DatabaseResourceHandler : BaseResourceHandler
{
    private readonly ILogger _logger;
    
    /// <summary>
    /// Each command name is bound to its handler here, once per instance, so adding a command needs
    /// both a handler method and a registration line.
    /// </summary>
    public DatabaseResourceHandler(ILogger<DatabaseResourceHandler> logger) : base()
    {
        _logger = logger;
        
        // testConnection takes no typed request; its handler reads the raw
        // context.Command.Parameters instead.
        RegisterCommand<TestConnectionResponse>("testConnection", TestConnectionAsync);
        RegisterCommand<FetchSchemaRequest, FetchSchemaResponse>("fetchSchema", FetchSchemaAsync);
        RegisterCommand<CheckTableExistsRequest, CheckTableExistsResponse>("checkTableExists", CheckTableExistsAsync);
        RegisterCommand<FetchTableColumnsRequest, FetchTableColumnsResponse>("fetchTableColumns", FetchTableColumnsAsync);
        RegisterCommand<TestQueryRequest, TestQueryResponse>("testQuery", QueryAsync);
        RegisterCommand<FetchSqlDefinitionRequest, FetchSqlDefinitionResponse>("fetchSqlDefinition", FetchSqlDefinitionAsync);
        RegisterCommand<FetchStoredProcedureRequest, FetchStoredProcedureResponse>("fetchStoredProcedure", FetchStoredProcedureAsync);
        RegisterCommand<TestStoredProcedureRequest, TestStoredProcedureResponse>("testStoredProcedure", TestStoredProcedureAsync);
    }

    /// <summary>
    /// TestQueryRequest carries no timeout, so every testQuery call uses this value.
    /// </summary>
    private const int DefaultQueryTimeout = 5;
    private const int DefaultLimit = 50;

    /// <summary>
    /// Passes the request straight to the database trait; any exception is logged and rethrown
    /// unchanged, so the caller sees the original exception type.
    /// </summary>
    private async Task<FetchSqlDefinitionResponse> FetchSqlDefinitionAsync(
        IResourceCommandContext context,
        FetchSqlDefinitionRequest request,
        CancellationToken cancellationToken)
    {
        var db = context.GetResourceTrait<IDatabase>();
        
        try
        {
            return await db.FetchSqlDefinitionAsync(request, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch SQL definition");
            throw;
        }
    }
    
    /// <summary>
    /// Answers by fetching the whole schema and scanning its tables, so the cost grows with the
    /// table count. Failures after the trait lookup are returned as Success=false with Exists=null
    /// instead of being thrown.
    /// </summary>
    private async Task<CheckTableExistsResponse> CheckTableExistsAsync(
        IResourceCommandContext context,
        CheckTableExistsRequest request,
        CancellationToken cancellationToken)
    {
        var db = context.GetResourceTrait<IDatabase>();
        
        try
        {
            // get a schema listing of the source database
            var schemaInfo = await db.FetchSchemaAsync(cancellationToken);

            // Compares against QualifiedName part by part, ignoring case.
            return new CheckTableExistsResponse
            {
                Success = true,

                Exists = schemaInfo.Tables.Any(x => x.QualifiedName.Equals(request.Name))
            };
        }
        catch (DbContextException ex)
        {
            // A DbContextException carries a displayable message that is passed to the caller;
            // other exceptions get the generic text below.
            _logger.LogError(ex, "Failed to check for table existence");
            return new CheckTableExistsResponse
            {
                Exists = null,
                Success = false,
                Errors = [ex.GetDisplayableMessage()]
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check for table existence");
            return new CheckTableExistsResponse
            {
                Exists = null,
                Success = false,
                Errors = ["An unknown or unexpected error occurred"]
            };
        }
    }

    /// <summary>
    /// No request field is read; the whole schema is returned. Only DbContextException is logged
    /// before rethrowing, so other exceptions propagate without a log entry.
    /// </summary>
    private async Task<FetchSchemaResponse> FetchSchemaAsync(
        IResourceCommandContext context,
        FetchSchemaRequest request,
        CancellationToken cancellationToken)
    {
        var db = context.GetResourceTrait<IDatabase>();

        try
        {
            _logger.LogInformation("Fetch tables for resource <{0}>...", context.Resource.Id);
            var result = await db.FetchSchemaAsync(cancellationToken);
            _logger.LogInformation("Fetched {0} table(s)", result.Tables.Count);
            
            return result;
        }
        catch (DbContextException ex)
        {
            _logger.LogError(ex, "Failed to fetch tables");
            throw;
        }
    }

    /// <summary>
    /// request.Name is wrapped in FetchTableColumnOptions; as with fetchSchema, only
    /// DbContextException is logged before it is rethrown.
    /// </summary>
    private async Task<FetchTableColumnsResponse> FetchTableColumnsAsync(
        IResourceCommandContext context,
        FetchTableColumnsRequest request,
        CancellationToken cancellationToken)
    {
        var db = context.GetResourceTrait<IDatabase>();
        
        try
        {
            _logger.LogInformation("Fetch table columns for <{0}>...", request.Name);
            var result = await db.FetchTableColumnsAsync(
                new FetchTableColumnOptions(request.Name),
                cancellationToken);
            _logger.LogInformation("Fetched {0} column(s)", result.Columns.Count.ToString() ?? "no");
            return result;
        }
        catch (DbContextException ex)
        {
            _logger.LogError(ex, "Failed to fetch columns");
            throw;
        }
    }
    
    /// <summary>
    /// Delegates to the IConnectable trait and flattens its error objects to message strings; a
    /// null Errors list becomes an empty array, so clients always get an array.
    /// </summary>
    private async Task<TestConnectionResponse> TestConnectionAsync(
        IResourceCommandContext context,
        CancellationToken cancellationToken)
    {
        var trait = context.GetResourceTrait<IConnectable>();

        var result = await trait.TestConnectionAsync(context.Command.Parameters, cancellationToken);
        
        return new TestConnectionResponse
        {
            Success = result.Success,
            Errors = result.Errors?.Select(x => x.Message).ToArray() ?? []
        };
    }
    
    /// <summary>
    /// Runs the caller's SQL text with DefaultQueryTimeout and lets no exception from the query
    /// escape: each failure sets RowsAffected to -1 and Success to false, and Response stays null.
    /// The general Exception clause has to come after the more specific ones.
    /// </summary>
    private async Task<TestQueryResponse> QueryAsync(
        IResourceCommandContext context,
        TestQueryRequest request,
        CancellationToken cancellationToken)
    {
        var response = new TestQueryResponse();
        var repository = context.GetResourceTrait<IDatabase>();

        try
        {
            var command = new DbQueryCommand
            {
                Command = request.Query,
                Timeout = DefaultQueryTimeout,
            };
            
            (RecordBatch recordBatch, int rowsAffected) result = await repository.QueryParameterizedAsync(command, cancellationToken);

            response.RowsAffected = result.rowsAffected;
            response.Success = true;
            response.StatusMessage = "Successfully queried database";
            // The Arrow record batch is encoded as a base64 string to be carried in the JSON
            // response.
            response.Response = result.recordBatch.ToBase64();
        }
        catch (DbContextException ex)
        {
            response.RowsAffected = -1;
            response.Success = false;
            response.StatusMessage = ex.GetDisplayableMessage();
        }
        catch (ApiException ex)
        {
            // ApiException text is passed through as is, unlike the prefixed text used for
            // unexpected exceptions below.
            response.RowsAffected = -1;
            response.Success = false;
            response.StatusMessage = ex.Message;
        }
        catch (Exception ex)
        {
            response.RowsAffected = -1;
            response.Success = false;
            response.StatusMessage = "(Unexpected Error) " + ex.Message;
        }

        return response;
    }

    /// <summary>
    /// Maps every failure to an ApiException tied to this resource: a DbContextException keeps its
    /// displayable message, and anything else is logged and replaced by a generic message.
    /// </summary>
    private async Task<FetchStoredProcedureResponse> FetchStoredProcedureAsync(
        IResourceCommandContext context,
        FetchStoredProcedureRequest request,
        CancellationToken cancellationToken)
    {
        var database = context.GetResourceTrait<IDatabase>();
        
        try
        {
            return await database.FetchStoredProcedureDefinitionAsync(request, cancellationToken);
        }
        catch (DbContextException ex)
        {
            throw ApiExceptionFactory.CreateNew(x => x
                .Code("00000")
                .Resource(context.Resource)
                .Message(ex.GetDisplayableMessage()));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fetch stored procedure failed with unexpected error, resource '{resourceName}' ({resourceId})", context.Resource.Name, context.Resource.Id);
            throw ApiExceptionFactory.CreateNew(x => x
                .Code("00000")
                .Resource(context.Resource)
                .Message("Encountered unexpected error"));
        }
    }
    
    /// <summary>
    /// The trait lookup sits inside the try, so its failures are wrapped too. An ApiException
    /// raised inside the try falls to the last clause and is replaced with the generic one.
    /// </summary>
    private async Task<TestStoredProcedureResponse> TestStoredProcedureAsync(
        IResourceCommandContext context,
        TestStoredProcedureRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            var repository = context.GetResourceTrait<IDatabase>();

            // normalize request parameters
            request.Parameters ??= [];
            // Parameters are normalized in place on the request before execution, and a null list
            // was first replaced by an empty one so the loop is safe.
            foreach (var parameter in request.Parameters)
            {
                parameter.Normalize();
            }
            
            var results = await repository.ExecuteStoredProcedureAsync(request, cancellationToken);
            
            // ParameterResult stays null when results.Parameters is null.
            return new TestStoredProcedureResponse
            {
                Name = request.Name,
                DatasetResult = results.Dataset.ToBase64(),
                ParameterResult = results.Parameters?.ToBase64()
            };
        }
        catch (SqlException ex)
        {
            // Matched on message text, ignoring case; for example, a message starting "Could not
            // find stored procedure" lowercases to "could not find..." and yields code 00007 with
            // the procedure's Name. An exception thrown inside a catch clause is not caught by the
            // later clauses, so this ApiException reaches the caller unchanged.
            if (ex.Message.ToLowerInvariant().StartsWith("could not find"))
            {
                throw ApiExceptionFactory.CreateNew(x => x
                    .Code("00007")
                    .Resource(context.Resource)
                    .Message("Could not find the stored procedure <" + request.Name.Name + ">"));
            }
            
            // Other SQL errors are logged with the resource name and id, while the caller only
            // gets a generic message.
            _logger.LogError(ex, "Test stored procedure failed with an unexpected SQL exception, resource '{resourceName}' ({resourceId})", context.Resource.Name, context.Resource.Id);
            throw ApiExceptionFactory.CreateNew(x => x
                .Code("00000")
                .Resource(context.Resource)
                .Message("Encountered unexpected SQL error"));
        }
        catch (DbContextException ex)
        {
            throw ApiExceptionFactory.CreateNew(x => x
                .Code("00000")
                .Resource(context.Resource)
                .Message(ex.GetDisplayableMessage()));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Test stored procedure failed with unexpected error, resource '{resourceName}' ({resourceId})", context.Resource.Name, context.Resource.Id);
            throw ApiExceptionFactory.CreateNew(x => x
                .Code("00000")
                .Resource(context.Resource)
                .Message("Encountered unexpected error"));
        }
    }
}
