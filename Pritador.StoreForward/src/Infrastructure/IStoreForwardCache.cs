namespace Pritador.StoreForward.Infrastructure;

/// <summary>
/// Represent a method on how to store and retrieve StoreForwardRequests. The implementation determines the storage
/// medium to use and the serialization method.
/// </summary>
public interface IStoreForwardCache<TCommand> : IDisposable
{
    /// <summary>
    /// Gets statistics about the cache.
    /// </summary>
    StoreUsageStatistics Statistics { get; }
    
    /// <summary>
    /// Initializes the cache.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Purges the cache.
    /// </summary>
    void Purge();

    /// <summary>
    /// Gets up to <see cref="requests.Length"/> records from the cache without removing them.
    /// </summary>
    /// <param name="requests">The array into which to store the records.</param>
    /// <returns>The number of records placed into the buffer, or -1 if there was an error.</returns>
    int Peek(StoreForwardRequest<TCommand>[] requests);

    /// <summary>
    /// Gets up to <see cref="StoreUsageStatistics.RecordCount"/> or until the predicate returns false, whatever comes
    /// first.
    /// </summary>
    /// <param name="requests">The array into which to place the records.</param>
    /// <param name="predicate">The predicate to match records against.</param>
    /// <returns>The number of records placed into the buffer.</returns>
    int PeekWhile(StoreForwardRequest<TCommand>[] requests, Predicate<StoreForwardRequest<TCommand>> predicate);

    /// <summary>
    /// Enqueues zero to many records for later processing.
    /// </summary>
    /// <param name="requests">An array of records.</param>
    /// <param name="cancellationToken">An optional cancellation token.</param>
    void Enqueue(ArraySegment<StoreForwardRequest<TCommand>> requests, CancellationToken cancellationToken);

    /// <summary>
    /// Marks records for removal from the cache by range.
    /// </summary>
    /// <param name="start">The minimum sequence number.</param>
    /// <param name="end">The maximum sequence number.</param>
    void Dequeue(ulong start, ulong end);
}
