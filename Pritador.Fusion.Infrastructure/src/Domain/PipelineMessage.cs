/*
 * Wraps one Arrow record batch with the id of its source, the UTC time the message was created,
 * and a selector.
 */
using Apache.Arrow;
using Orleans;
using System;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public class PipelineMessage
    {
        public PipelineMessage(Guid source, RecordBatch recordBatch, int selector = -1)
        {
            Time = DateTimeOffset.UtcNow;
            Source = source;
            RecordBatch = recordBatch;
            // Selector defaults to -1, the same value Pipe uses for no selector.
            Selector = selector;
        }

        [Id(0)] public Guid Source { get; }
        [Id(1)] public DateTimeOffset Time { get; }
        [Id(2)] public RecordBatch RecordBatch { get; }
        [Id(3)] public int Selector { get; }
    }
}
