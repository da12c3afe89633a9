/*
 * Collects observed values into running statistics and periodically checks their mean against a
 * threshold. HealthMetric keeps a window that only closes once its interval has passed.
 * HealthMonitor owns two such windows, a warning one and an advisory one, whose intervals come
 * from the monitor's options in seconds. Every call to Observe feeds both windows. Subclasses
 * implement EvaluateAsync and report through alert and advisory grains that are looked up by a
 * fixed key.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Metrics;
using Pritador.Fusion.Service.Options;

using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Options;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Service.Health
{
    public class HealthMetric
    {
        public RunningStatistics Statistics { get; }

        public TimeSpan Interval { get; set; }

        public DateTime LastTimestamp { get; set; }

        public HealthMetric(TimeSpan interval)
        {
            Statistics = new RunningStatistics();
            LastTimestamp = DateTime.UtcNow;
            Interval = interval;
        }

        public void Observe(double value)
        {
            Statistics.Observe(value);
        }

        /// <summary>
        /// Returns false and keeps accumulating until Interval has passed since LastTimestamp.
        /// After that it takes the mean, resets the statistics and restarts the timer. For example,
        /// with a 900 second interval, a check at 600 s returns false and keeps the values. A check
        /// at 901 s with mean 0.75 and threshold 0.7 returns true and opens a new window.
        /// </summary>
        public bool Evaluate(double threshold)
        {
            TimeSpan elapsedTime = (DateTime.UtcNow - LastTimestamp);
            if (elapsedTime.TotalSeconds < Interval.TotalSeconds)
                return false;

            double value = Statistics.Mean;
            LastTimestamp = DateTime.UtcNow;
            Statistics.Reset();

            return value >= threshold;
        }
    }


    public abstract class HealthMonitor
    {
        protected IGrainFactory GrainFactory { get; }

        public string Key => this.Options.Key;

        protected HealthMonitorOptions Options { get; }

        protected HealthMetric WarningMetric { get; }
        protected HealthMetric AdvisoryMetric { get; }

        public abstract Task EvaluateAsync(CancellationToken cancellationToken);

        public HealthMonitor(HealthMonitorOptions options, IGrainFactory grainFactory)
        {
            Options = options;
            GrainFactory = grainFactory;

            WarningMetric = new HealthMetric(TimeSpan.FromSeconds(options.WarningInterval));
            AdvisoryMetric = new HealthMetric(TimeSpan.FromSeconds(options.AdvisoryInterval));
        }

        protected async Task AlertAsync(Alert alert, CancellationToken cancellationToken = default)
        {
            // When Options.Alert is false, the alert is dropped without error.
            if (Options.Alert)
            {
                // The fixed key means every monitor reaches the same alert-manager grain instance.
                Guid alertManagerId = Guid.Empty;
                var dispatcher = GrainFactory.GetGrain<IAlertManagerGrain>(alertManagerId);

                await dispatcher.DispatchAsync(alert.AsImmutable(), cancellationToken);
            }
        }

        /// <summary>
        /// Advisories are sent whether or not Options.Alert is set.
        /// </summary>
        protected async Task DispatchAdvisoryAsync(Pritador.Fusion.Infrastructure.Domain.System.Advisory advisory, CancellationToken cancellationToken = default)
        {
            Guid systemId = Guid.Empty;
            var system = GrainFactory.GetGrain<ISystemGrain>(systemId);

            await system.DispatchAdvisoryAsync(advisory.AsImmutable());
        }

        /// <summary>
        /// Both metrics get each value, but each closes its window on its own interval.
        /// </summary>
        protected void Observe(double value)
        {
            WarningMetric.Observe(value);
            AdvisoryMetric.Observe(value);
        }
    }
}
