/*
 * Wraps an IMemoryCache as a typed read-through cache: a lookup returns the cached value when it
 * is a T, otherwise runs the caller's factory, stores its result under the key without expiry
 * options and returns it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace Pritador.Fusion.Service.Persistence
{
    public class MemoryCache<T> : ICache<T>
    {
        private readonly IMemoryCache _memoryCache;

        public MemoryCache(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public T GetItem(string key, Func<T> retrieveItemFunc)
        {
            // A miss and a stored null both fail this pattern, so a factory that returns null runs
            // again on every call.
            if (_memoryCache.Get(key) is T item)
            {
                return item;
            }

            var theItem = retrieveItemFunc.Invoke();

            _memoryCache.Set(key, theItem);

            return theItem;
        }

        public async Task<T> GetItemAsync(string key, Func<Task<T>> retrieveItemFunc)
        {
            if (_memoryCache.Get(key) is T item)
            {
                return item;
            }

            var theItem = await retrieveItemFunc.Invoke();

            _memoryCache.Set(key, theItem);

            return theItem;
        }

        public T UpdateItem(string key, T item)
        {
            _memoryCache.Set(key, item);

            return item;
        }

        public void RemoveItem(string key)
        {
            _memoryCache.Remove(key);
        }
    }
}
