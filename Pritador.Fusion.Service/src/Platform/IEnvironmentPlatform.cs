/*
 * Supplies platform metrics through a ValueTask with an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.Fusion.Service.Platform
{
    public interface IEnvironmentPlatform
    {
        ValueTask<PlatformMetrics> GetMetricsAsync(CancellationToken cancellationToken = default);
    }
}
