using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Orleans.Concurrency;
using Orleans.Configuration;
using Orleans.Hosting;
using Orleans.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Auth;
using Pritador.Fusion.Infrastructure.Domain.System;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service;

namespace Pritador.Tests.Host;

/// <summary>
/// Every test that starts the real host belongs to this collection: the silo listens on fixed
/// loopback ports (11111, gateway 30000) and keeps its data in the fixed AppInfo.DataDirectory.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ClusterCollection : ICollectionFixture<ClusterFixture>
{
    public const string Name = "Cluster";
}

/// <summary>
/// The program's host (UseClusterHost) in-process, configured as Pritador.Fusion.Cluster's Program does: the shipped
/// appsettings.json, then Config/cluster.json from the data directory. It starts from an empty
/// data directory, installs through ISystemGrain.InstallAsync, and rebuilds the host on the
/// restart that install requests, so tests get a set-up host. Grains are called through an Orleans
/// client on the gateway, as an outside client would.
/// </summary>
public sealed class ClusterFixture : IAsyncLifetime
{
    public const string AdminUsername = "admin";
    public const string AdminPassword = "Admin-Passw0rd";
    public const string ClusterName = "fusion-tests";

    private IHost? _client;

    /// <summary>The running silo host; null while stopped.</summary>
    public IHost? Host { get; private set; }

    /// <summary>A client connected to the gateway of the running host.</summary>
    public IClusterClient Client => _client?.Services.GetRequiredService<IClusterClient>()
        ?? throw new InvalidOperationException("The host is not running");

    public IGrainFactory Grains => Client;

    /// <summary>What the host logged since it was started (all hosts of this fixture).</summary>
    public MemoryLoggerProvider Logs { get; } = new();

    public IServiceProvider Services => Host?.Services ?? throw new InvalidOperationException("The host is not running");

    public Task InitializeAsync() => ResetAsync();

    public Task DisposeAsync() => StopAsync();

    /// <summary>
    /// The configuration an installer sends: a standalone cluster with the test admin account and
    /// licensing skipped.
    /// </summary>
    public static InstallConfiguration CreateInstallConfiguration() => new()
    {
        Cluster = new InstallConfiguration.ClusterOptions { Standalone = true, Name = ClusterName, InstanceName = "tests" },
        Database = new InstallConfiguration.DatabaseOptions
        {
            Account = new InstallConfiguration.DatabaseAccountOptions { Username = "fusion", Password = "fusion" },
            Owner = new InstallConfiguration.DatabaseAccountOptions()
        },
        Security = new InstallConfiguration.SecurityOptions
        {
            SessionTimeout = TimeSpan.FromHours(2),
            Account = new InstallConfiguration.AccountOptions { Username = AdminUsername, Password = AdminPassword },
            Certificate = new InstallConfiguration.CertificateOptions
            {
                Issuer = "Fusion Tests CA", OrganizationName = "Tests", Locality = "Local", State = "State", Country = "US"
            }
        },
        License = new InstallConfiguration.LicenseOptions { ActivationType = InstallConfiguration.LicenseActivationType.Skip }
    };

    /// <summary>
    /// Empties the data directory, starts a fresh host (not set up), installs it with
    /// <paramref name="configuration"/> and waits until the restarted host has bootstrapped.
    /// </summary>
    public async Task<InstallResult> ResetAsync(InstallConfiguration? configuration = null)
    {
        await StopAsync();
        ClearDataDirectory();
        await StartAsync();

        var result = await InstallAsync(configuration ?? CreateInstallConfiguration());
        if (!result.Success)
        {
            throw new InvalidOperationException("Install failed: " + string.Join("; ", result.Errors));
        }

        return result;
    }

    /// <summary>
    /// Calls InstallAsync on the running host; when install requests a restart, the host is rebuilt
    /// (as Program's loop does) and this returns once the new one has started.
    /// </summary>
    public async Task<InstallResult> InstallAsync(InstallConfiguration configuration)
    {
        var result = await Grains.GetGrain<ISystemGrain>(Guid.Empty).InstallAsync(configuration.AsImmutable());
        if (AppInfo.RestartRequested)
        {
            await Host!.WaitForShutdownAsync();
            await StopAsync();
            await StartAsync();
        }

        return result;
    }

    /// <summary>Stops the host and builds a new one on the same data directory.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    public async Task StartAsync()
    {
        AppInfo.RestartRequested = false;
        Directory.CreateDirectory(AppInfo.ConfigDirectory);
        Directory.CreateDirectory(AppInfo.LogsDirectory);

        Host = new HostBuilder()
            .UseClusterHost()
            .ConfigureHostConfiguration(config => AddConfiguration(config))
            .ConfigureAppConfiguration((_, config) => AddConfiguration(config))
            .ConfigureLogging(logging => logging.AddProvider(Logs).SetMinimumLevel(LogLevel.Information))
            .Build();
        await Host.StartAsync();

        var clusterId = Host.Services.GetRequiredService<IOptions<ClusterOptions>>().Value.ClusterId;
        _client = new HostBuilder()
            .UseOrleansClient(client => client.UseLocalhostClustering(30000, Constants.ServiceId, clusterId))
            .Build();
        await _client.StartAsync();
    }

    public async Task StopAsync()
    {
        if (_client is not null)
        {
            await _client.StopAsync();
            _client.Dispose();
            _client = null;
        }

        if (Host is not null)
        {
            await Host.StopAsync();
            Host.Dispose();
            Host = null;
        }
    }

    /// <summary>
    /// Signs in as the installed administrator and attaches the token to the caller's
    /// RequestContext, where AuthFilter reads it on every later grain call of the test. It is not
    /// async on purpose: a RequestContext value set inside an awaited method does not flow back.
    /// </summary>
    public AccessToken SignIn()
    {
        var token = Grains.GetGrain<IAuthGrain>(0).AuthenticateAsync(AdminUsername, AdminPassword).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("The administrator could not sign in");
        RequestContext.Set("AccessToken", token);
        return token;
    }

    public static void ClearDataDirectory()
    {
        // Pooled connections of an earlier host would keep the deleted database file open.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(AppInfo.DataDirectory))
        {
            Directory.Delete(AppInfo.DataDirectory, recursive: true);
        }
    }

    private static void AddConfiguration(IConfigurationBuilder config)
    {
        config.Sources.Clear();
        config.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: false);
        config.AddJsonFile(Path.Combine(AppInfo.ConfigDirectory, "cluster.json"), optional: true);
    }
}

/// <summary>Keeps every log line of the host, for tests to look for what it reported.</summary>
public sealed class MemoryLoggerProvider : ILoggerProvider
{
    public ConcurrentQueue<(string Category, LogLevel Level, string Message)> Entries { get; } = new();

    public bool Contains(string text) => Entries.Any(x => x.Message.Contains(text));

    public void Clear() => Entries.Clear();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class Logger(MemoryLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                provider.Entries.Enqueue((category, logLevel, formatter(state, exception) + (exception is null ? "" : " " + exception)));
            }
        }
    }
}
