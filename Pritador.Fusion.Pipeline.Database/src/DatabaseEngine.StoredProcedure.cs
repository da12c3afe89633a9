/*
 * Runs stored procedures in two ways. CallAsync either queues the command in the store-and-forward
 * engine or executes it directly against the database. ExecuteStoredProcedureAsync always runs a
 * test request directly, bypassing store-and-forward and the resource check. Both translate errors
 * the same way: cancellation and API exceptions pass through, and database context errors and
 * unexpected errors are logged and rewrapped as API exceptions.
 */
using Polly;
using Apache.Arrow;
using Microsoft.Extensions.Logging;
using Pritador.Arrow;
using Pritador.StoreForward;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Extensions;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

namespace Pritador.Fusion.Pipeline.Database;
using Pritador.Fusion.Pipeline.Database.Traits;

internal partial class DatabaseEngine : IDatabase
{
    /// <see cref="IDatabase.CallAsync"/>
    public async Task<StoredProcedureResult> CallAsync(DbStoredProcedureCommand command, RecordBatch data, CancellationToken cancellationToken)
    {
        // Resource is set by ConfigureAsync, so calling CallAsync before configuration throws.
        if (Resource == null)
        {
            throw new InvalidOperationException();
        }

        // Queuing happens only when StartAsync has created the engine and the command does not ask
        // for bypass; otherwise the procedure runs immediately.
        if (StoreForward is not null && !command.Options.Bypass)
        {
            // The Arrow batch's estimated storage cost and row length are passed to the engine for
            // its accounting; the batch itself is not handed to IngestAsync here.
            var estimatedStorageCost = data.EstimateStorageCost();
            var rowCount = data.Length;
            var action = await StoreForward.IngestAsync(command, estimatedStorageCost, rowCount, cancellationToken);

            // On this path the procedure has not run yet, so only the ingest action is reported
            // and the dataset and parameters stay null.
            return new StoredProcedureResult
            {
                Action = action,
                Dataset = null,
                Parameters = null
            };
        }

        try
        {
            // Only the command options reach the context on the direct path.
            var result = await Database.ExecuteStoredProcedureAsync(command.Options, cancellationToken);
            // Setting OK gives callers a uniform Action field on both paths, queued or executed.
            result.Action = StoreForwardAction.OK;

            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch (ApiException) { throw; }
        catch (DbContextException x)
        {
            Log.LogError(x, "Encountered a SQL error while executing a stored procedure query.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.GetDisplayableMessage())
                .Code("00000"));
        }
        catch (Exception x)
        {
            Log.LogError(x, "Encountered an unexpected error while executing a stored procedure query.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.Message)
                .Code("00000"));
        }
    }

    /// <see cref="IDatabase.ExecuteStoredProcedureAsync"/>
    public async Task<StoredProcedureResult> ExecuteStoredProcedureAsync(TestStoredProcedureRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Test requests skip the Resource check, but still depend on Database having been
            // assigned by ConfigureAsync.
            return await Database.ExecuteStoredProcedureAsync(request, cancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch (ApiException) { throw; }
        catch (DbContextException x)
        {
            Log.LogError(x, "Encountered a SQL error while executing a stored procedure definition.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.GetDisplayableMessage())
                .Code("00000"));
        }
        catch (Exception x)
        {
            Log.LogError(x, "Encountered an unexpected error while executing a stored procedure definition.");

            throw ApiExceptionFactory.CreateNew(builder => builder
                .Message(x.Message)
                .Code("00000"));
        }
    }
}
