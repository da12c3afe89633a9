/*
 * Keeps requests in memory in a linked list, in the order they were enqueued, with running totals
 * of record count and size kept alongside. Enqueue appends and adds to the totals, Dequeue removes
 * from the head and subtracts, and Peek and PeekWhile copy from the head without removing
 * anything. Initialize and Dispose do nothing, so nothing outlives the instance.
 */
using Pritador.StoreForward.Infrastructure;

namespace Pritador.StoreForward.Cache;

public class MemoryCache<T> : IStoreForwardCache<T>
{
    private StoreUsageStatistics _statistics;

    public StoreUsageStatistics Statistics => _statistics;

    public void Initialize()
    {
    }

    public void Purge()
    {
        _statistics.RecordCount = 0;
        _statistics.RecordSize = 0;
        _buffer.Clear();
    }

    public void Enqueue(ArraySegment<StoreForwardRequest<T>> requests, CancellationToken cancellationToken)
    {
        foreach (var record in requests)
        {
            _buffer.AddLast(record);
            _statistics.RecordCount += record.Count;
            _statistics.RecordSize += record.Length;
            // Takes the sequence of the latest record, which is the highest only when records
            // arrive in ascending sequence order.
            _statistics.MaxSequence = record.Sequence;
        }
    }

    public void Enqueue(StoreForwardRequest<T>[] batch)
    {
        foreach (var record in batch)
        {
            _buffer.AddLast(record);
            _statistics.RecordCount += record.Count;
            _statistics.RecordSize += record.Length;
            _statistics.MaxSequence = record.Sequence;
        }
    }

    public void Dequeue(ulong start, ulong end)
    {
        var node = _buffer.First;
        // Removes nothing unless the head's sequence equals start exactly; with a head of 5,
        // Dequeue(3, 7) does nothing.
        if (node == null || node.Value.Sequence != start)
            return;

        while (node != null && node.Value.Sequence <= end)
        {
            // Read before RemoveFirst, since a removed node no longer links to its successor.
            var next = node.Next;
            _buffer.RemoveFirst();
            
            _statistics.RecordCount -= node.Value.Count;
            _statistics.RecordSize -= node.Value.Length;

            node = next;
        }
    }

    public int PeekWhile(StoreForwardRequest<T>[] buffer, Predicate<StoreForwardRequest<T>> predicate)
    {
        var node = _buffer.First;
        var cnt = 0;
        while (node != null && cnt < buffer.Length)
        {
            if(!predicate(node.Value)) return cnt;
            buffer[cnt++] = node.Value;
            node = node.Next;
        }

        return cnt;
    }

    public int Peek(StoreForwardRequest<T>[] buffer)
    {
        var node = _buffer.First;
        var cnt = 0;
        while (node != null && cnt < buffer.Length)
        {
            buffer[cnt++] = node.Value;
            node = node.Next;
        }

        return cnt;
    }

    public void Dispose()
    {
    }

    #region Fields

    private readonly LinkedList<StoreForwardRequest<T>> _buffer = new();
    #endregion
}
