namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// A cache supported by a backing persistence layer.
    /// </summary>
    /// <typeparam name="T">The type of cached object.</typeparam>
    public interface ICache<T>
    {
        /// <summary>
        /// Gets the specified item from cache if available, otherwise loads the item
        /// from backing persistence and caches it.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="loadItemFromDb">A lambda to load the item from persistence on cache miss.</param>
        /// <returns>The cached item with the specified key.</returns>
        T GetItem(string key, Func<T?> loadItemFromDb);

        /// <summary>
        /// Gets the specified item from cache if available, otherwise loads the item
        /// from backing persistence and caches it.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="loadItemFromDb">A lambda to load the item from persistence on cache miss.</param>
        /// <returns>A task whose result holds the cached item with the specified key.</returns>
        Task<T?> GetItemAsync(string key, Func<Task<T?>> loadItemFromDb);

        /// <summary>
        /// Cache the specified <paramref name="item"/> with the given <paramref name="key"/>,
        /// and persist the item.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="item">The cached item.</param>
        /// <returns>The cached item.</returns>
        T UpdateItem(string key, T item);

        /// <summary>
        /// Removes the specified item from cache.
        /// </summary>
        /// <param name="key">The cache key.</param>
        void RemoveItem(string key);
    }
}
