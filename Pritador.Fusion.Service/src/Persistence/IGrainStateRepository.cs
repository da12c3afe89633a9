using Pritador.Fusion.Service.Persistence.Sqlite;

namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// A generic interface for <see cref="IGrainState{T}"/> providers.
    /// </summary>
    public interface IGrainStateRepository
    {
        /// <summary>
        /// Deletes the persistent state from the data store. The next read will return the grain default state value.
        /// </summary>
        /// <param name="id">The grain identifier</param>
        /// <param name="type">The grain class type.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task ClearStateAsync(string id, string type, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads persistent state from the grain state storage provider.
        /// </summary>
        /// <param name="id">The grain identifier</param>
        /// <param name="type">The grain class type.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task whose result holds the <see cref="GrainState"/> instance that was read from persistent storage.</returns>
        Task<GrainState?> ReadStateAsync(string id, string type, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes persistent state to the grain state storage provider.
        /// </summary>
        /// <param name="state">The grain state.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task WriteStateAsync(GrainState state, CancellationToken cancellationToken = default);
    }
}
