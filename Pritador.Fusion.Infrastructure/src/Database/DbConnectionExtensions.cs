/*
 * Runs database work through Task.Factory.StartNew on the given scheduler, or on
 * TaskScheduler.Current when none is passed. Both ExecuteAsync overloads open the connection first
 * and then hand a DbContext to the callback. The generic overload wraps the callback in a
 * transaction that is committed when it returns and rolled back on any exception.
 */
using System.Data;
using System.Data.Common;
namespace Pritador.Fusion.Infrastructure.Database;

public static class DbConnectionExtensions
{
    public static Task DisposeAsync(this DbConnection connection, TaskScheduler? scheduler = null)
    {
        return Task.Factory
            .StartNew(() => connection.Dispose(), CancellationToken.None, TaskCreationOptions.None,
                scheduler ?? TaskScheduler.Current);
    }

    public static Task ExecuteAsync(this DbConnection connection, Action<DbContext> action,
        TaskScheduler? scheduler = null, CancellationToken cancellationToken = default)
    {
        return Task.Factory.StartNew(() =>
            {
                // Open is called again while the connection is not Open. A cancelled token ends
                // the loop, and an exception thrown by Open faults the task.
                while (connection.State != ConnectionState.Open && !cancellationToken.IsCancellationRequested)
                    connection.Open();

                var context = new DbContext(connection);
                action(context);
            }, cancellationToken, TaskCreationOptions.None,
            scheduler ?? TaskScheduler.Current);
    }

    public static Task<T> ExecuteAsync<T>(this DbConnection connection, Func<DbContext, T> action,
        IsolationLevel isolationLevel = IsolationLevel.Serializable, TaskScheduler? scheduler = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Factory.StartNew(() =>
        {
            while (connection.State != ConnectionState.Open && !cancellationToken.IsCancellationRequested)
                connection.Open();

            // The default isolation level is Serializable, and the using disposes the transaction
            // after the commit or rollback.
            using var transaction = connection.BeginTransaction(isolationLevel);
            try
            {
                var context = new DbContext(connection, transaction);
                var result = action(context);
                transaction.Commit();
                return result;
            }
            catch (Exception)
            {
                transaction.Rollback();
                // A bare throw keeps the callback's original exception and stack trace for the
                // faulted task.
                throw;
            }
        }, cancellationToken, TaskCreationOptions.None, scheduler ?? TaskScheduler.Current);
    }
}
