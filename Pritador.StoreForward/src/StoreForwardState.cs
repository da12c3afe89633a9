/*
 * Holds a sequence number, options and usage statistics for a persistent and a memory cache, plus
 * counters of forwarded records written, dropped, bytes written and errors.
 */
using Pritador.StoreForward.Options;

namespace Pritador.StoreForward
{

    public class StoreForwardState
    {
        public class CacheState
        {
            public StoreCacheOptions Options { get; set; } = new StoreCacheOptions();
            /// <summary>
            /// This is a struct, so reading the property yields a copy, and edits to that copy
            /// aren't stored back.
            /// </summary>
            public StoreUsageStatistics Statistics { get; set; }
        }

        public ulong SequenceNumber;

        public CacheState PersistentCache { get; set; } = new CacheState();

        public CacheState MemoryCache { get; set; } = new CacheState();

        public long ForwardRecordsWritten = 0;
        public long ForwardRecordsDropped = 0;
        public long ForwardBytesWritten = 0;
        public long ForwardErrorCount = 0;

    }
}
