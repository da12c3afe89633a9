namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// A generic interface for cached configuration repository operations.
    /// </summary>
    public interface IConfigurationRepository
    {
        /// <summary>
        /// Gets a configuration object by <paramref name="id"/>.
        /// </summary>
        /// <typeparam name="T">The type of the configuration.</typeparam>
        /// <param name="id">The unique configuration identifier.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task whose result holds the instance of <typeparamref name="T"/> whose identifier is <paramref name="id"/> if found; otherwise default.</returns>
        Task<T?> GetAsync<T>(string id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sets a configuration object.
        /// </summary>
        /// <typeparam name="T">The type of the configuration.</typeparam>
        /// <param name="id">The unique configuration identifier.</param>
        /// <param name="version">The configuration version.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task SetAsync<T>(string id, string version, T configuration, CancellationToken cancellationToken = default);
    }
}
