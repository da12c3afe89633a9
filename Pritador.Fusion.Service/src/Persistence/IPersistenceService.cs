namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// Represents a persistence service that serializes <see cref="object"/> instances.
    /// </summary>
    public interface IPersistenceService
    {
        /// <summary>
        /// Reads blob strings at a given path.
        /// </summary>
        /// <param name="path">The base path where blobs are stored.</param>
        /// <param name="pattern">A file search pattern.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task whose result holds a collection of strings read from blob files found on disk.</returns>
        Task<IEnumerable<string>> ReadBlobsAsync(string path, string pattern, CancellationToken cancellationToken);

        /// <summary>
        /// Reads a blob string at a given path.
        /// </summary>
        /// <param name="path">The base path where blob is stored.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task whose result holds a string read from a blob file found on disk.</returns>
        Task<string?> ReadBlobAsync(string path, CancellationToken cancellationToken);


        /// <summary>
        /// Writes a serialized instance of <paramref name="blob" /> to disk.
        /// </summary>
        /// <param name="blob">The instance to serialize.</param>
        /// <param name="path">Where the instance should be serialized.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task WriteBlobAsync(object blob, string path, CancellationToken cancellationToken);

        /// <summary>
        /// Deletes a blob from disk.
        /// </summary>
        /// <param name="path">The path where the blob should be deleted.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task whose result holds a status indicating if the operation was successful.</returns>
        Task<bool> DeleteBlobAsync(string path, CancellationToken cancellationToken);

        /// <summary>
        /// Test if the file at the given path exists.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <returns>A task whose result holds a status indicating if the file exists.</returns>
        Task<bool> ExistsAsync(string path);
    }
}
