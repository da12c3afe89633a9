/*
 * Base for repositories that run work against a single DbConnection. Each call passes the caller's
 * isolation level, serializable by default, to the connection's ExecuteAsync.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Database;

namespace Pritador.Fusion.Service.Persistence.Database
{
    public abstract class DbRepositoryBase
    {
        protected DbRepositoryBase(DbConnection connection)
        {
            this.Connection = connection;
            // Every repository built on this base uses the same database task scheduler.
            this.Scheduler = TaskSchedulers.Database;
        }

        private DbConnection Connection { get; }
        private TaskScheduler Scheduler { get; }
        /// <summary>
        /// Forwards the action, isolation level, scheduler and token unchanged to the connection's
        /// ExecuteAsync.
        /// </summary>
        public Task<T> ExecuteAsync<T>(Func<DbContext, T> action, IsolationLevel isolationLevel = IsolationLevel.Serializable, CancellationToken cancellationToken = default)
            => Connection.ExecuteAsync(action, isolationLevel, Scheduler, cancellationToken);
    }
}
