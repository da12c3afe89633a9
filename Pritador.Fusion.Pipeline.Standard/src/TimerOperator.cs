/*
 * Re-sends each incoming batch on a PeriodicTimer driven by the injected TimeProvider. Each
 * ExecuteAsync call runs its own loop and timer, so the only state the calls share is the
 * validated options, which are set to null when validation fails so that execution does nothing.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Forwards the incoming batch at once and then again every interval, until Count batches have
/// been sent (0 means until the job stops).
/// </summary>
public class TimerOperator(TimeProvider timeProvider) : BasePipelineOperator
{
    public class Options
    {
        public int IntervalMilliseconds { get; set; }
        public int Count { get; set; }
    }

    private Options? _options;

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>();

        if (_options is not { IntervalMilliseconds: > 0 })
        {
            context.FatalError("Interval milliseconds must be greater than zero.");
            _options = null;
        }
        else if (_options.Count < 0)
        {
            context.FatalError("Count must not be negative.");
            _options = null;
        }

        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        if (_options is null)
        {
            return;
        }

        // The using disposes the timer when the method returns, however the loop ends.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_options.IntervalMilliseconds), timeProvider);

        try
        {
            // With Count 3 and a 1000 ms interval, batches go out at 0, 1000 and 2000 ms, and the
            // loop breaks before a fourth wait; with Count 0 it never breaks.
            for (var sent = 1; ; sent++)
            {
                await context.ForwardAsync(data);

                if (_options.Count > 0 && sent >= _options.Count)
                {
                    break;
                }

                // Cancellation is observed only while waiting, not while forwarding; the
                // OperationCanceledException it throws is caught below, so the method returns
                // normally.
                await timer.WaitForNextTickAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The job is stopping.
        }
    }
}
