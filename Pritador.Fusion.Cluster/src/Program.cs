using System.Diagnostics.CodeAnalysis;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;

// Early initialization
AppInfo.Bootstrap("Cluster");

// Restart
while (AppInfo.RestartRequested)
{
    try
    {
        // Cleared before each build so that a normal shutdown ends the loop; a restart happens
        // only if something sets the flag again while the host runs.
        AppInfo.RestartRequested = false;
        // Each pass builds a fresh host, and the using block disposes it before the next pass.
        using (IHost host = BuildHost(args))
        {
            host.Start();
            host.WaitForShutdown();
        }
    }
    catch (Exception)
    {
        // An exception exits with code -1 unless a restart was requested, in which case the loop
        // builds a new host.
        if (!AppInfo.RestartRequested)
        {
            Environment.Exit(-1);
        }
    }
}

Environment.Exit(0);

// Host creation
[ExcludeFromCodeCoverage]
static IHost BuildHost(string[] args) => new HostBuilder()
    .UseClusterHost()
    .ConfigureHostConfiguration(config =>
    {
        // Default sources are dropped; later sources override earlier ones, so command-line
        // arguments win over environment variables, user secrets, cluster.json and
        // appsettings.json.
        config.Sources.Clear();
        config.AddJsonFile(Path.Combine(AppInfo.BaseDirectory, "appsettings.json"), optional: true, reloadOnChange: true);
        config.AddJsonFile(Path.Combine(AppInfo.ConfigDirectory, "cluster.json"), optional: true, reloadOnChange: true);
        config.AddUserSecrets<Program>();
        config.AddEnvironmentVariables();
        config.AddCommandLine(args);
    })
    .ConfigureAppConfiguration((_, config) =>
    {
        // The same sources in the same order form the app configuration that Serilog reads from
        // context.Configuration.
        config.AddJsonFile(Path.Combine(AppInfo.BaseDirectory, "appsettings.json"), optional: true, reloadOnChange: true);
        config.AddJsonFile(Path.Combine(AppInfo.ConfigDirectory, "cluster.json"), optional: true, reloadOnChange: true);
        config.AddUserSecrets<Program>();
        config.AddEnvironmentVariables();
        config.AddCommandLine(args);
    })
    .UseSerilog((context, services, config) => config.ReadFrom.Configuration(context.Configuration).ReadFrom.Services(services))
    .UseWindowsService(options =>
    {
        options.ServiceName = AppInfo.DisplayName;
    })
    .Build();
