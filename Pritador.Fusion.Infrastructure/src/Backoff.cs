/*
 * Delay helpers for retries. Exponential doubles the initial delay per attempt up to a cap: with
 * the defaults, attempt 3 gives 8 s and attempt 6 or higher gives 60 s. Random picks a delay
 * uniformly between min and max.
 */
namespace Pritador.Fusion.Infrastructure;

public static class Backoff
{
    public static TimeSpan Exponential(int attempt, double initialDelayInSeconds = 1, double maxDelayInSeconds = 60)
    {
        return TimeSpan.FromSeconds(Math.Min(initialDelayInSeconds * Math.Pow(2, attempt), maxDelayInSeconds));
    }

    public static TimeSpan Random(TimeSpan min, TimeSpan max)
    {
        return TimeSpan.FromSeconds(System.Random.Shared.NextDouble() * (max.TotalSeconds - min.TotalSeconds) + min.TotalSeconds);
    }
}
