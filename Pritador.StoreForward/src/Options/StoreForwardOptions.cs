/*
 * Holds settings for a flush cycle and two cache tiers, a memory store and a persistent store,
 * each with an on switch, a size cap and a storage duration limit. The constructor fills in
 * defaults, and CopyFrom overwrites all four settings from another instance.
 */
using MessagePack;

namespace Pritador.StoreForward.Options
{
    public class StoreForwardOptions
    {

        public int FlushInterval {get;set;}
        public int FlushBatchSize {get;set;}
        
        public StoreCacheOptions MemoryStore {get;set;}
        public StoreCacheOptions PersistentStore{get;set;}

        /// <summary>
        /// The cache options are copied by reference, so both objects then share the same
        /// StoreCacheOptions instances.
        /// </summary>
        public void CopyFrom(StoreForwardOptions options)
        {
            // A null argument throws NullReferenceException here, before any field is changed.
            this.FlushInterval = options.FlushInterval;
            this.FlushBatchSize = options.FlushBatchSize;
            this.MemoryStore = options.MemoryStore;
            this.PersistentStore = options.PersistentStore;
        }

        public StoreForwardOptions()
        {
            FlushInterval = 250;
            FlushBatchSize = 50;

            // Creating both tiers before setting their fields means a newly built instance never
            // holds null stores.
            MemoryStore = new();
            PersistentStore = new();

            MemoryStore.Enabled = true;
            // 10 MiB = 10,485,760. An int keeps any capacity below 2 GiB.
            MemoryStore.MaximumCapacity = 1024 * 1024 * 10;
            // 1000 * 60 * 5 = 300,000, well under int.MaxValue.
            MemoryStore.MaximumStorageDuration = 1000 * 60 * 5;

            PersistentStore.Enabled = true;
            // 128 MiB = 134,217,728.
            PersistentStore.MaximumCapacity = 1024 * 1024 * 128;
            // 1000 * 60 * 60 * 24 * 14 = 1,209,600,000.
            PersistentStore.MaximumStorageDuration = 1000 * 60 * 60 * 24 * 14;
        }
    }


    /// <summary>
    /// Its fields stay false and zero unless set, as the StoreForwardOptions constructor does for
    /// its own two instances.
    /// </summary>
    public class StoreCacheOptions
    {
        
        public bool Enabled {get;set;}
        public int MaximumCapacity {get;set;}
        public int MaximumStorageDuration {get;set;}
    }
}
