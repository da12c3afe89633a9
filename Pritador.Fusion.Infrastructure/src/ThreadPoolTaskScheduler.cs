/*
 * A task scheduler that runs every task on a fixed set of dedicated background threads instead of
 * the shared .NET pool. Queued tasks go into a blocking collection, and each thread loops taking
 * and running them until the shared cancellation token fires. Inline execution is refused, so all
 * work goes through that queue. Dispose cancels the token, waits for the threads, then frees the
 * token source and the queue.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Pritador.Fusion.Infrastructure;

public sealed class ThreadPoolTaskScheduler : TaskScheduler, IDisposable
{
    private Thread[] Threads { get; }
    private BlockingCollection<Task> Tasks { get; }
    private CancellationTokenSource CancellationTokenSource { get; }

    public ThreadPoolTaskScheduler(int threadCount, string name)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(threadCount, 1);
        ArgumentException.ThrowIfNullOrEmpty(name);

        CancellationTokenSource = new CancellationTokenSource();
           
        Tasks = new BlockingCollection<Task>();

        Threads = new Thread[threadCount];
        for (var i = 0; i < threadCount; i++)
        {
            Threads[i] = new Thread(Execute)
            {
                IsBackground = true,
                Name = $"ThreadPoolTaskScheduler_{name}_{i}"
            };
            Threads[i].Start();
        }
    }

    public override int MaximumConcurrencyLevel => Threads.Length;

    private void Execute()
    {
        try
        {
            var cancellationToken = CancellationTokenSource.Token;
            while (!cancellationToken.IsCancellationRequested)
            {
                // Take blocks until a task arrives or the token is cancelled; cancellation throws
                // OperationCanceledException, which ends the loop quietly.
                var task = Tasks.Take(cancellationToken);
                TryExecuteTask(task);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
    
    protected override IEnumerable<Task> GetScheduledTasks()
    {
        throw new NotSupportedException();
    }
    
    protected override void QueueTask(Task task)
    {
        Tasks.Add(task);
    }
    
    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
        // By having this return false, it forces the task through QueueTask and QueueTask
        // has been configured to force through the threads on this scheduler.
        return false;
    }
    
    /// <summary>
    /// Tasks still queued when Dispose runs are never executed. Calling Dispose from one of this
    /// scheduler's own threads would make Join wait on itself.
    /// </summary>
    public void Dispose()
    {
        // Cancel thread execution...
        CancellationTokenSource.Cancel();
        
        foreach (var thread in Threads)
        {
            thread.Join();
        }
            
        CancellationTokenSource.Dispose();
        Tasks.Dispose();
    }
}
