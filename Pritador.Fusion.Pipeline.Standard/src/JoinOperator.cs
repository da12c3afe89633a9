/*
 * Pairs record batches from two configured upstream operators and emits their join. Each incoming
 * batch is tagged with its arrival time and selector, then queued in the left or right unbounded
 * channel by source operator. Once both queues hold a batch, one is taken from each in arrival
 * order. The pair is then either dropped by the configured sync strategy or joined with
 * JoinAlgorithm.Join. A warning, repeated at most once per cooldown hour, flags queues that drift
 * apart, since unmatched batches stay queued.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Apache.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class JoinOperator : BasePipelineOperator
{
    private static readonly TimeSpan ImbalanceWarningCooldownPeriod = TimeSpan.FromHours(1);

    public enum JoinSyncStrategy
    {
        None = 0,
        Timeout = 1,
        Selector = 2
    }

    public enum Selector
    {
        Success,
        Error,
        NoColumn,
        Dropped
    }

    public class Options
    {
        public JoinType JoinType { get; set; }
        public JoinCondition Condition { get; set; }
        public Guid LeftOperatorId { get; set; }
        public Guid RightOperatorId { get; set; }
        public JoinSyncStrategy SyncStrategy { get; set; }
        public int SyncTimeout { get; set; }

        /// <summary>
        /// A negative selector accepts any selector on that side.
        /// </summary>
        public int SyncLeftSelector { get; set; } = -1;
        public int SyncRightSelector { get; set; } = -1;
    }

    private System.TimeProvider TimeProvider { get; }
    /// <summary>
    /// Not running until the first warning; Restart then starts the cooldown.
    /// </summary>
    private Stopwatch ImbalanceWarningTimer { get; set; } = new();
    private record JoinInput(DateTime Timestamp, RecordBatch RecordBatch, int Selector);

    private Channel<JoinInput> LeftChannel { get; }
    private Channel<JoinInput> RightChannel { get; }

    public JoinOperator(System.TimeProvider timeProvider)
    {
        TimeProvider = timeProvider;
        LeftChannel = Channel.CreateUnbounded<JoinInput>();
        RightChannel = Channel.CreateUnbounded<JoinInput>();
    }

    private bool ValidateConfiguration(IPipelineOperatorContext context, Options options)
    {
        // Without a condition or relation, no column names are required.
        if (options.Condition != null)
        {
            if (options.Condition.Relation.HasValue)
            {
                if (string.IsNullOrEmpty(options.Condition.LeftColumnName) ||
                    string.IsNullOrEmpty(options.Condition.RightColumnName))
                {
                    context.Error(
                        "If join condition is selected a left and right comparison column must be selected.");
                    return false;
                }
            }
        }

        return true;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data,
        CancellationToken cancellationToken)
    {
        // Options are read and checked on every call; invalid options emit a null batch under
        // Error and the incoming data is not queued.
        var options = context.Configuration<Options>();
        if (!ValidateConfiguration(context, options))
        {
            await context.EmitAsync((RecordBatch)null, Selector.Error);
            return;
        }

        DateTime timestamp = TimeProvider.GetUtcNow().UtcDateTime;
        // A source matching both ids is queued on both sides; one matching neither is queued
        // nowhere, but pending pairs are still processed below.
        if (context.SourceOperatorId == options.LeftOperatorId)
        {
            await LeftChannel.Writer.WriteAsync(new JoinInput(timestamp, data, context.Selector),
                cancellationToken);
        }

        if (context.SourceOperatorId == options.RightOperatorId)
        {
            await RightChannel.Writer.WriteAsync(new JoinInput(timestamp, data, context.Selector),
                cancellationToken);
        }

        // If their is a greater than 1 message difference start an alarm, by definition memory will not deallocated until till one side recovers.
        if (Math.Abs(RightChannel.Reader.Count - LeftChannel.Reader.Count) > 1)
        {
            if (!ImbalanceWarningTimer.IsRunning || ImbalanceWarningTimer.Elapsed > ImbalanceWarningCooldownPeriod)
            {
                context.Warning(
                    $"The left and right input channel are out of balance by more than one dataset ({LeftChannel.Reader.Count}-{RightChannel.Reader.Count}), consider enabling a sync strategy on the join operator. Opting not to will lead to high memory usage over time.");
                ImbalanceWarningTimer.Restart();
            }
        }

        // At most one pair is consumed per call, so a backlog drains by one pair for each incoming
        // batch.
        if (LeftChannel.Reader.Count > 0 && RightChannel.Reader.Count > 0)
        {
            var leftTask = LeftChannel.Reader.ReadAsync(cancellationToken).AsTask();
            var rightTask = RightChannel.Reader.ReadAsync(cancellationToken).AsTask();
            await Task.WhenAll(leftTask, rightTask);

            try
            {
                JoinInput left = leftTask.Result;
                JoinInput right = rightTask.Result;

                // A drop discards the dequeued pair; neither batch is retried.
                bool dropChunk = ShouldDropChunk(left, right);


                if (dropChunk)
                {
                    await context.EmitAsync(data, Selector.Dropped);
                    return;
                }

                var result = JoinAlgorithm.Join(left.RecordBatch, options.JoinType, right.RecordBatch,
                    new List<JoinCondition>() { options.Condition });
                await context.EmitAsync(result, Selector.Success);
            }
            catch (InvalidOperationException e)
            {
                var recordBatch = new RecordBatch.Builder()
                                  .Append("LeftColumnName", false, x => x.String(a => { a.Append(options.Condition.LeftColumnName); }))
                                  .Append("RightColumnName", false, x => x.String(a => { a.Append(options.Condition.RightColumnName); }))
                                  .Build();
                await context.EmitAsync(recordBatch, Selector.NoColumn);
            }
            catch (Exception e)
            {
                // Any other failure emits a null batch under Error, and the dequeued pair is lost.
                await context.EmitAsync((RecordBatch)null, Selector.Error);
            }
        }

        bool ShouldDropChunk(JoinInput left, JoinInput right)
        {
            switch (options.SyncStrategy)
            {
                case JoinSyncStrategy.Timeout:
                    // Drops when arrivals are SyncTimeout ms or more apart, e.g. 250 ms apart with
                    // SyncTimeout 200.
                    return Math.Abs((left.Timestamp - right.Timestamp).TotalMilliseconds) >= options.SyncTimeout;
                case JoinSyncStrategy.Selector:
                    // Drops when either side's selector fails its filter, e.g. SyncLeftSelector 0
                    // with a left selector of 1 drops even if the right side matches.
                    return (!(left.Selector == options.SyncLeftSelector || options.SyncLeftSelector < 0) ||
                            !(right.Selector == options.SyncRightSelector || options.SyncRightSelector < 0));
                default:
                    return false;
            }
        }
    }
}
