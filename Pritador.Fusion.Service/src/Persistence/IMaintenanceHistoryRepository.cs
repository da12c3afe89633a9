using Pritador.Fusion.Infrastructure.Domain.System;

namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// Defines a service for archiving <see cref="MaintenanceHistory"/> instances to persistent storage.
    /// </summary>
    public interface IMaintenanceHistoryRepository
    {
        /// <summary>
        /// Adds the specified <paramref name="maintenanceHistory"/> instance to persistent storage.
        /// </summary>
        /// <param name="maintenanceHistory">A record representing a maintenance history.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task AddHistoryAsync(MaintenanceHistory maintenanceHistory);

        /// <summary>
        /// Fetches history aggregates for a specific <see cref="MaintenanceSchedule">schedule</see> instance.
        /// </summary>
        /// <param name="scheduleId">The schedule id of the <see cref="MaintenanceSchedule">schedule</see> to query.</param>
        /// <param name="limit">An optional filter to limit the number of recent results to query.</param>
        /// <returns>A list of <see cref="MaintenanceHistory"/> instances for a given <paramref name="scheduleId"/>.</returns>
        Task<ICollection<MaintenanceHistory>> FetchHistoryAsync(Guid? scheduleId, int? limit);
    }
}
