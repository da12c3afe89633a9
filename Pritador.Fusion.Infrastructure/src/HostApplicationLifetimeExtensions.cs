using Microsoft.Extensions.Hosting;

namespace Pritador.Fusion.Infrastructure;

public static class HostApplicationLifetimeExtensions
{
    /// <summary>
    /// Stops the host and has the program build a new one (AppInfo.RestartRequested); exitCode is
    /// the process exit code should the program end instead.
    /// </summary>
    public static void RequestRestart(this IHostApplicationLifetime lifetime, IHostLifetime hostLifetime, int exitCode)
    {
        AppInfo.RestartRequested = true;
        Environment.ExitCode = exitCode;
        lifetime.StopApplication();
    }
}
