using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.StoreForward;
using Pritador.StoreForward.Infrastructure;

namespace Pritador.Fusion.Pipeline.Database.StoreForward;

/// <summary>
/// Replays buffered database commands through the engine that queued them, in queue order: each
/// run of inserts as one insert call, each stored procedure call on its own. A failure throws, so
/// the store-and-forward engine keeps the records and tries again later.
/// </summary>
internal class DbStoreForwardResolver(DatabaseEngine engine) : IStoreForwardResolver<DbCommand>
{
    private DatabaseEngine Engine { get; } = engine;

    public async Task ForwardAsync(ArraySegment<StoreForwardRequest<DbCommand>> requestBatch, CancellationToken cancellationToken)
    {
        var inserts = new List<DbInsertCommand>();

        foreach (var request in requestBatch)
        {
            switch (request.Command)
            {
                case DbInsertCommand insert:
                    inserts.Add(insert);
                    break;

                case DbStoredProcedureCommand procedure:
                    await FlushInsertsAsync(inserts, cancellationToken);
                    // Bypass sends the call straight to the database instead of queueing it again.
                    procedure.Options.Bypass = true;
                    await Engine.CallAsync(procedure, procedure.Data, cancellationToken);
                    break;

                default:
                    throw new NotSupportedException($"Cannot forward database command <{request.Command?.GetType().Name}>");
            }
        }

        await FlushInsertsAsync(inserts, cancellationToken);
    }

    private async Task FlushInsertsAsync(List<DbInsertCommand> inserts, CancellationToken cancellationToken)
    {
        if (inserts.Count == 0)
        {
            return;
        }

        var commands = inserts.ToArray();
        inserts.Clear();
        await Engine.InsertAsync(commands, storeForward: false, cancellationToken);
    }
}
