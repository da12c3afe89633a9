using Pritador.Fusion.Infrastructure.Domain.Dashboards;

namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// Defines persistence services for dashboards.
    /// </summary>
    public interface IDashboardRepository
    {
        /// <summary>
        /// Gets the full list of <see cref="DashboardIndex">indexed</see> instances of <see cref="Dashboard"/>.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A complete whole list of indexed dashboards.</returns>
        Task<DashboardIndex> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the specific instance of <see cref="Dashboard"/> as identified by <paramref name="dashboardId"/>.
        /// </summary>
        /// <param name="dashboardId">The desired dashboard grain identifier.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>The <see cref="Dashboard"/> instance that corresponds to the given <paramref name="dashboardId"/> if found, otherwise default.</returns>
        Task<Dashboard?> GetAsync(Guid dashboardId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletes a dashboard instance with the given id from storage.
        /// </summary>
        /// <param name="id">The dashboard id to delete.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the given <paramref name="dashboard"/> in persistent storage.
        /// </summary>
        /// <param name="dashboard">The dashboard.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task UpdateAsync(Dashboard dashboard, CancellationToken cancellationToken = default);

        /// <summary>
        /// Adds the specified <paramref name="dashboard"/> to the <see cref="DashboardIndex">index</see>
        /// </summary>
        /// <param name="dashboard">The dashboard.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>

        Task AddAsync(Dashboard dashboard, CancellationToken cancellationToken = default);
    }
}
