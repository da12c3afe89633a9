using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Pritador.StoreForward;
using Pritador.StoreForward.Cache;
using Pritador.StoreForward.Infrastructure;
using Pritador.StoreForward.Options;

using Microsoft.Extensions.Logging;

namespace Pritador.StoreForward;

public class StoreForwardEngine<TCommand> : IDisposable
{
    /// <summary>
    /// The same ratio forces eviction from memory and triggers a flush of either cache.
    /// </summary>
    private const double StorageThresholdRatio = 0.8;

    private TimeProvider Clock { get; }
    private StoreForwardOptions Options { get; }
    private IStoreForwardCache<TCommand> MemoryCache { get; }
    private IStoreForwardCache<TCommand> PersistentCache { get; }
    private IStoreForwardResolver<TCommand> Resolver { get; }
    private ILogger Log { get; }

    public StoreForwardState State
    {
        get
        {
            var memoryCache = MemoryCache.Statistics;
            var persistentCache = PersistentCache.Statistics;
            return new StoreForwardState()
            {
                MemoryCache = { Options = Options.MemoryStore, Statistics = memoryCache },
                PersistentCache = { Options = Options.PersistentStore, Statistics = persistentCache },
                ForwardRecordsDropped = _state.ForwardRecordsDropped,
                ForwardBytesWritten = _state.ForwardBytesWritten,
                ForwardRecordsWritten = _state.ForwardRecordsWritten,
                ForwardErrorCount = _state.ForwardErrorCount,
                SequenceNumber = _state.SequenceNumber,
            };
        }
    }

    private Thread? ProcessThread { get; set; }
    private SemaphoreSlim ForwardLock { get; } = new SemaphoreSlim(1, 1);
    private ManualResetEventSlim ForwardBypassEvent { get; } = new ManualResetEventSlim();
    private readonly StoreForwardState _state = new StoreForwardState();
    private readonly object _lock = new object();
    
    public StoreForwardEngine(
        TimeProvider clock,
        ILogger logger,
        Infrastructure.IStoreForwardCache<TCommand> persistentCache, IStoreForwardResolver<TCommand> resolver,
        Options.StoreForwardOptions options
    )
    {
        Clock = clock;
        Log = logger;
        Options = options;
        MemoryCache = new MemoryCache<TCommand>();
        PersistentCache = persistentCache;
        Resolver = resolver;
    }

    public void Purge()
    {
        lock (_lock)
        {
            ClearStatistics();
            MemoryCache.Purge();
            PersistentCache.Purge();
        }
    }

    public void ClearStatistics()
    {
        _state.ForwardBytesWritten = 0;
        _state.ForwardErrorCount = 0;
        _state.ForwardRecordsDropped = 0;
        _state.ForwardRecordsWritten = 0;
        _state.MemoryCache.Statistics = default;
        _state.PersistentCache.Statistics = default;
    }

    public void Start(CancellationToken cancellationToken)
    {
        // Start may be called only once until WaitUntilComplete clears the thread.
        if (ProcessThread is not null)
        {
            throw new InvalidOperationException();
        }
        
        ProcessThread = new Thread(Process);
        // A background thread does not keep the process alive on shutdown.
        ProcessThread.IsBackground = true;
        ProcessThread.Name = nameof(StoreForwardEngine<TCommand>);
        ProcessThread.Start(cancellationToken);
    }

    public void WaitUntilComplete()
    {
        if (ProcessThread is null)
        {
            throw new InvalidOperationException();
        }

        // Join returns only after the loop observes cancellation.
        ProcessThread?.Join();
        ProcessThread = null;
    }

    public async Task<StoreForwardAction> IngestAsync(TCommand command, long size, int count, CancellationToken cancellationToken)
    {
        // Rent may return a larger array, so only the first element is passed on.
        var buffer = ArrayPool<StoreForwardRequest<TCommand>>.Shared.Rent(1);
        try
        {
            // Create a new request
            var buildDate = Clock.GetUtcNow().UtcDateTime;
            // The sequence is incremented atomically because concurrent callers may ingest at the
            // same time.
            var sequence = Interlocked.Increment(ref _state.SequenceNumber);
            buffer[0] = new (Guid.NewGuid(), buildDate, sequence, null, count, size, command);

            // The memory store takes precedence when enabled. Persistence is used only when memory
            // is disabled, and the caches are bypassed only when both are disabled.
            return (Options.MemoryStore.Enabled, Options.PersistentStore.Enabled) switch
            {
                (true, _) => StoreInMemory(buffer[..1]),
                (false, true) => await StoreInPersistence(buffer[..1], cancellationToken),
                (false, false) => await BypassCache(buffer[..1], cancellationToken),
            };
        }
        finally
        {
            ArrayPool<StoreForwardRequest<TCommand>>.Shared.Return(buffer);
        }
    }

    private static bool ShouldDrop(
        IStoreForwardCache<TCommand> cache, StoreCacheOptions options,
        ArraySegment<StoreForwardRequest<TCommand>> requests
    )
    {
        var requestSize = requests.Sum(x => x.Length);
        // MaximumCapacity 0 means no limit. The check uses >=, so reaching the limit exactly drops
        // the request: 900 stored plus 100 incoming against a capacity of 1000 is dropped.
        var isOverLimit = options.MaximumCapacity != 0 && cache.Statistics.RecordSize + requestSize >= options.MaximumCapacity;
        return isOverLimit;
    }

    private StoreForwardAction Drop(ArraySegment<StoreForwardRequest<TCommand>> requests)
    {
        var count = requests.Sum(x => x.Count);
        _state.ForwardRecordsDropped += count;
        return StoreForwardAction.Drop;
    }

    private void TransferStaleRecordsToPersistentQueue(CancellationToken cancellationToken)
    {
        // NOTE: We intentionally do not attempt "move" operations between caches.
        // We dequeue from the memory cache and enqueue into the persistent cache,
        // which preserves the original `RecordBatch` and sequence numbers.
        var batch = ArrayPool<StoreForwardRequest<TCommand>>.Shared.Rent(Options.FlushBatchSize);
        try
        {
            // Returning here still runs the finally, which releases bypassed ingests.
            if (!Options.PersistentStore.Enabled)
            {
                return;
            }

            // Cutoff is when data loss is most likely to occur.
            var now = Clock.GetUtcNow().UtcDateTime;
            // MaximumStorageDuration is in milliseconds. Records at least this old are moved to
            // disk.
            var cutoff = TimeSpan.FromMilliseconds(Options.MemoryStore.MaximumStorageDuration);

            // When storage is full (80% of the way full), we force eviction to stop the service from crashing.
            // A capacity of 0 means no limit, so it never forces eviction.
            var occupancy = MemoryCache.Statistics.RecordSize / Math.Max(Options.MemoryStore.MaximumCapacity, 0.0001);
            var force = Options.MemoryStore.MaximumCapacity != 0 && occupancy >= StorageThresholdRatio;

            lock (_lock)
            {
                // Enumerate all requests that should be evicted from TCommand to the PersistentQueue.
                var readCount = MemoryCache.PeekWhile(batch, request =>
                    now - request.Timestamp >= cutoff || force
                );

                if (readCount <= 0)
                {
                    return;
                }
            
                // Enqueue records and remove from the TCommand cache only on success.
                var firstRequest = batch[0];

                var firstSequence = firstRequest.Sequence;
                // The last peeked record gives the end of the range, as sequences can have gaps.
                var lastSequence = batch[readCount - 1].Sequence;

                var snapshot = batch[..readCount];
                // Enqueue runs before Dequeue, so if Enqueue throws, the records stay in memory
                // and are retried on the next loop pass.
                PersistentCache.Enqueue(snapshot, cancellationToken);
                MemoryCache.Dequeue(firstSequence, lastSequence);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends this pass quietly, and the finally block still returns the batch
            // and checks for bypass.
            return;
        }
        catch (Exception exception)
        {
            Log.LogError(exception, "Failed to transfer stale records to persistent cache");
        }
        finally
        {
            ArrayPool<StoreForwardRequest<TCommand>>.Shared.Return(batch);
            lock (_lock)
            {
                // Check if we are bypassing before this data becomes stale and forwarded
                var isBypassing = !Options.MemoryStore.Enabled && !Options.PersistentStore.Enabled;
                // The bypass event is set only when both caches are disabled and both are empty.
                // BypassCache waits on it, so each bypassed ingest is released by this loop.
                var shouldInitiateBypass = MemoryCache.Statistics.RecordCount == 0 && PersistentCache.Statistics.RecordCount == 0;

                if (isBypassing && shouldInitiateBypass)
                {
                    ForwardBypassEvent.Set();
                }
            }
        }
    }

    private StoreForwardAction StoreInMemory(ArraySegment<StoreForwardRequest<TCommand>> requests)
    {
        lock (_lock)
        {
            if (ShouldDrop(MemoryCache, Options.MemoryStore, requests))
            {
                return Drop(requests);
            }
            MemoryCache.Enqueue(requests, CancellationToken.None);
        }

        return StoreForwardAction.Store;
    }

    private async ValueTask<StoreForwardAction> StoreInPersistence(ArraySegment<StoreForwardRequest<TCommand>> requests, CancellationToken cancellationToken)
    {
        // No token is passed to StartNew, so the task always runs and yields an action. Any
        // failure inside counts the requests as dropped.
        var action = Task.Factory.StartNew(
            () =>
            {
                try
                {
                    lock (_lock)
                    {
                        if (ShouldDrop(PersistentCache, Options.PersistentStore, requests))
                        {
                            return Drop(requests);
                        }
                        PersistentCache.Enqueue(requests, cancellationToken);
                    }

                    return StoreForwardAction.Store;
                }
                catch (Exception)
                {
                    return Drop(requests);
                }
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);

        return await action;
    }

    private async ValueTask<StoreForwardAction> BypassCache(ArraySegment<StoreForwardRequest<TCommand>> requests, CancellationToken cancellationToken)
    {
        try
        {
            // Wait before forwarding to buy time for disk IO.
            ForwardBypassEvent.Wait(cancellationToken);

            var success = await ForwardAsync(requests, cancellationToken);
            return success
                ? StoreForwardAction.Bypass
                : Drop(requests);
        }
        catch (Exception)
        {
            return Drop(requests);
        }
        finally
        {
            // Reset makes the next bypassed ingest wait for this loop to set the event again.
            ForwardBypassEvent.Reset();
        }
    }
    
    private async Task<bool> ForwardAsync(ArraySegment<StoreForwardRequest<TCommand>> requests, CancellationToken cancellationToken)
    {
        // Forwards from bypassed ingests and from the processing thread are serialized here, one
        // at a time.
        await ForwardLock.WaitAsync(cancellationToken);
        try
        {
            await Resolver.ForwardAsync(requests, cancellationToken);
            var count = requests.Sum(x => x.Count);
            var size = requests.Sum(x => x.Length);
            Interlocked.Add(ref _state.ForwardRecordsWritten, count);
            Interlocked.Add(ref _state.ForwardBytesWritten, size);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            _state.ForwardErrorCount++;
            Log.LogError(exception, "Failed to forward request");
            return false;
        }
        finally
        {
            ForwardLock.Release();
        }
    }

    private void Process(object? state)
    {
        // The state is the token passed to Start.
        var cancellationToken = (CancellationToken)state!;
        var batchTimer = Stopwatch.StartNew();
        var batchDuration = TimeSpan.FromMilliseconds(Options.FlushInterval);
        var waiter = new SpinWait();

        // Read the state of the persistent cache (as this is the most authoritative source).
        try
        {
            lock (_lock)
            {
                PersistentCache.Initialize();
                // Sequence numbering resumes from the highest sequence found on disk, so new
                // requests continue after persisted ones.
                _state.SequenceNumber = PersistentCache.Statistics.MaxSequence;
            }

        }
        catch (Exception exception)
        {
            Log.LogError(exception, "The persistent cache could not be initialized");
            // If initialization fails, the thread exits and nothing is forwarded until Start is
            // called again.
            return;
        }
        
        while (!cancellationToken.IsCancellationRequested)
        {
            var batch = ArrayPool<StoreForwardRequest<TCommand>>.Shared.Rent(Options.FlushBatchSize);
            try
            {
                // Move any stale records from the memory cache to the forward cache.
                TransferStaleRecordsToPersistentQueue(cancellationToken);

                // Wait a moment to check for new data
                waiter.SpinOnce();
                
                // Forward the persistence cache first as its values are guaranteed to be the oldest records.
                // However, we only want to use the TCommand Forward-Cache when it appears that our system is healthy.
                // In this case the PersistentCache will be empty most of the time while it acts solely as an overflow.
                if (PersistentCache.Statistics.RecordCount > 0)
                {
                    ForwardIfSufficient(PersistentCache, Options.PersistentStore, ref batchTimer, ref batchDuration, ref cancellationToken, ref waiter, ref batch);
                }

                // We want to forward data from the TCommand Forward-Queue.
                // Note that this forwarding goes against ordering guarantees.
                // The idea is to prevent/reduce the amount of disk activity while also limiting RAM usage.
                else
                {
                    ForwardIfSufficient(MemoryCache, Options.MemoryStore, ref batchTimer, ref batchDuration, ref cancellationToken, ref waiter, ref batch);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Failed to process batch");
            }
            finally
            {
                ArrayPool<StoreForwardRequest<TCommand>>.Shared.Return(batch);
            }
        }
    }

    public void Dispose()
    {
        MemoryCache.Dispose();
        PersistentCache.Dispose();
    }

    private void ForwardIfSufficient(
        IStoreForwardCache<TCommand> cache, StoreCacheOptions options,
        ref Stopwatch batchTimer, ref TimeSpan batchDuration, ref CancellationToken cancellationToken, ref SpinWait waiter,
        ref StoreForwardRequest<TCommand>[] batch
    )
    {
        // No items to forward
        if (cache.Statistics.RecordCount <= 0)
        {
            return;
        }
        
        // Ensure we have enough data to flush.
        var storageUsage = cache.Statistics.RecordSize / Math.Max(options.MaximumCapacity, 0.0001);
        // A flush happens when any of these holds: the cache is disabled, occupancy is at least
        // 0.8 of a set capacity (0 is no limit), a full batch is waiting (for example 100 records
        // with FlushBatchSize 100), or FlushInterval has elapsed since the last successful forward.
        var shouldFlush = !options.Enabled || (options.MaximumCapacity != 0 && storageUsage >= StorageThresholdRatio) ||
                          cache.Statistics.RecordCount >= Options.FlushBatchSize ||
                          (batchTimer.Elapsed >= batchDuration && cache.Statistics.RecordCount > 0);
        if (!shouldFlush)
        {
            return;
        }

        int readCount;
        long firstSequence;
        long lastSequence;

        lock (_lock)
        {
            // The lock covers only the Peek, so ingestion can continue during the forward. Records
            // stay in the cache until the Dequeue that follows a successful forward, so a failed
            // forward is retried on a later pass.
            readCount = cache.Peek(batch);
        }

        // Peek gives 0 for nothing read and -1 on error.
        if (readCount <= 0)
        {
            return;
        }
    
        firstSequence = (long)batch[0].Sequence;
        // Sequences can have gaps (a dropped ingest still takes a number), so the last record read gives the end.
        lastSequence = (long)batch[readCount - 1].Sequence;
        
        // This blocks the dedicated processing thread until the forward completes.
        var success = ForwardAsync(batch[..readCount], cancellationToken).Result;
        if (!success)
        {
            return;
        }

        // The timer and spin backoff restart only after a successful forward, so a failing target
        // keeps the interval condition true.
        batchTimer.Restart();
        waiter.Reset();

        lock (_lock)
        {
            cache.Dequeue((ulong)firstSequence, (ulong)lastSequence);
        }
    }
}
