/*
 * Record pairing an Arrow RecordBatch with id, timestamp, sequence, sizes and a command.
 */
using Apache.Arrow;
using System;
using System.Collections.Concurrent;

namespace Pritador.StoreForward
{
    public record StoreForwardRequest<T>(Guid Id, DateTime Timestamp, ulong Sequence, RecordBatch Batch, long Count, long Length, T Command);
}
