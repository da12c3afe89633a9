using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// Defines a common interface for persistence services for <see cref="Alert">alerts</see>.
    /// </summary>
    public interface IAlertRepository
    {
        /// <summary>
        /// Gets an <see cref="Alert"/> by <see cref="Alert.Id"/>.
        /// </summary>
        /// <param name="id">The desired alert <see cref="Guid">identifier</see>.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>The alert if the specified <paramref name="id"/> was found, otherwise default.</returns>
        Task<Alert?> GetAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all instances of <see cref="Alert"/>.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>The complete whole set of alerts.</returns>
        Task<ICollection<Alert>> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all unacknowledged instances of <see cref="Alert"/> from a given cutoff date.
        /// </summary>
        /// <param name="cutoff">A time cutoff representing a minimum, inclusive timestamp of events to retrieve. If null, all of the entire set is returned.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>The complete whole set of unacknowledged alerts.</returns>
        Task<ICollection<Alert>> GetAllUnacknowledgedAsync(DateTime? cutoff, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Puts the specified <paramref name="alert"/> in persistent storage.
        /// </summary>
        /// <param name="alert">The alert.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task PutAsync(Alert alert, CancellationToken cancellationToken = default);

        /// <summary>
        /// Acknowledges all <see cref="Alert">alerts</see> identified by the provided <paramref name="ids"/>.
        /// </summary>
        /// <param name="ids">A collection of alert identifiers to acknowledge.</param>
        /// <param name="acknowledged">The timestamp when the alerts were acknowledged.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task AcknowledgeAsync(Guid[] ids, DateTime acknowledged, CancellationToken cancellationToken = default);

        /// <summary>
        /// Acknowledges all <see cref="Alert"/> instances between the provided <paramref name="cutoff"/>. 
        /// </summary>
        /// <param name="cutoff">A timestamp to filter alerts.</param>
        /// <param name="acknowledged">The timestamp when the alerts were acknowledged.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task AcknowledgeAllAsync(DateTime cutoff, DateTime acknowledged, CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletes <see cref="Alert"/> instances older than the cutoff date.
        /// </summary>
        /// <param name="cutoff">An exclusive timestamp indicating the cutoff of alerts to remove.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task DeleteAsync(DateTime cutoff, CancellationToken cancellationToken = default);
    }
}
