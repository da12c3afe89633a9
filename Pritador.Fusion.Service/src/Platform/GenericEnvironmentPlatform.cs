namespace Pritador.Fusion.Service.Platform;

/// <summary>
/// Implementation of the platform interaction that performs no real
/// operations. All the values returned are empty.
/// </summary>
public class GenericEnvironmentPlatform : IEnvironmentPlatform
{
    public ValueTask<PlatformMetrics> GetMetricsAsync(
        CancellationToken cancellationToken = default)
    {
        // All five metrics are null, which means no values are available.
        PlatformMetrics result = new(
            null,
            null,
            null,
            null,
            null);

        return new(result);
    }
}
