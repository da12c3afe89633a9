/*
 * Runs the host through its lifecycle on the one cluster that every test in the collection shares,
 * so each test starts from whatever state the last one left. The first test stops the cluster,
 * wipes the data directory and starts it again. It then checks that the unconfigured host skips
 * bootstrapping but still answers, runs an install, and checks the files, tables, licence, admin
 * sign-in and a refused second install. The second test stores a system flag and a raw grain
 * state, restarts, and checks that both survive a repeated bootstrap with still one user. Both
 * tests also read the SQLite file directly, through Tables and CountUsersAsync.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Domain.System;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Options;
using Pritador.Fusion.Service.Persistence;

namespace Pritador.Tests.Host;

/// <summary>
/// First start, install and restart of the program's host, and a second start on the same data.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class SetupTests(ClusterFixture cluster)
{
    /// <summary>
    /// The database file that the tests open themselves: FreshStart asserts it is absent before
    /// install and reads its tables afterwards.
    /// </summary>
    private static readonly string DatabaseFile = Path.Combine(AppInfo.DataDirectory, AppInfo.DefaultDatabaseFilename);

    /// <summary>
    /// Lists the names of all tables from sqlite_master, sorted. The read-only open does not create
    /// a missing file, so this is only called after install.
    /// </summary>
    private static string[] Tables()
    {
        using var connection = new SqliteConnection($"Data Source={DatabaseFile};Mode=ReadOnly");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "select name from sqlite_master where type = 'table' order by name";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names.ToArray();
    }

    [Fact]
    public async Task FreshStart_WaitsForSetup_InstallSetsUpAndRestartBootstraps()
    {
        // Stop, wipe and clear the logs before starting, so the log checks below see only lines
        // from this fresh start.
        await cluster.StopAsync();
        ClusterFixture.ClearDataDirectory();
        cluster.Logs.Clear();
        await cluster.StartAsync();

        // Not set up: nothing bootstrapped, no database, yet the system answers a client.
        Assert.False(cluster.Services.GetRequiredService<IOptions<ServiceOptions>>().Value.Setup);
        // Matches the exact log text that the host writes when it has no setup.
        Assert.True(cluster.Logs.Contains("Skipping bootstrapping"));
        Assert.False(File.Exists(DatabaseFile));
        // A ping that succeeds shows the silo serves grains before any database exists.
        await cluster.Grains.GetGrain<ISystemGrain>(Guid.Empty).PingAsync();

        // The trial the installer asks for is refused by the licence stand-in; install goes on.
        var configuration = ClusterFixture.CreateInstallConfiguration();
        // Asks for a trial licence; the assertions below show the install still succeeds and the
        // licence ends up Invalid.
        configuration.License = new InstallConfiguration.LicenseOptions { ActivationType = InstallConfiguration.LicenseActivationType.Trial };
        var result = await cluster.InstallAsync(configuration);

        // On failure, the installer's errors are joined into the assertion message.
        Assert.True(result.Success, string.Join("; ", result.Errors));
        // Certificates and config files the install must have written under the data directory,
        // checked one by one so a failure names the missing file.
        foreach (var file in new[] { "x-cert/FusionCa.pem", "x-cert/FusionCa.key", "x-cert/Fusion.pem", "x-cert/Fusion.key", "x-cert/Fusion.pfx", "Config/cluster.json", "Config/api.json" })
        {
            Assert.True(File.Exists(Path.Combine(AppInfo.DataDirectory, file)), file);
        }

        // The rebuilt host is set up and bootstrapped on the installed database.
        Assert.True(cluster.Services.GetRequiredService<IOptions<ServiceOptions>>().Value.Setup);
        // Matches the log line the rebuilt host writes once bootstrapping ends.
        Assert.True(cluster.Logs.Contains("Bootstrap complete"));
        // Assert.Subset checks that the listed names all exist among the database's tables; other
        // tables are allowed.
        Assert.Subset(new HashSet<string>(Tables()), new HashSet<string>
        {
            "alerts", "configurations", "dashboards", "flags", "license_allocations", "links", "maintenance_history",
            "pipeline_alerts", "pipeline_jobs", "pipelines", "preferences", "resources", "states", "users"
        });

        // The refused trial leaves a Standard licence with status Invalid, and install went on
        // without it.
        var license = await cluster.Grains.GetGrain<ILicenseGrain>(Guid.Empty).GetLicenseAsync();
        Assert.Equal(LicenseStatus.Invalid, license.Status);
        Assert.Equal(LicenseType.Standard, license.LicenseType);

        // The admin account created by the install configuration can sign in; a wrong password
        // surfaces as ApiException rather than a null token.
        var token = await cluster.Grains.GetGrain<IAuthGrain>(0).AuthenticateAsync(ClusterFixture.AdminUsername, ClusterFixture.AdminPassword);
        Assert.NotNull(token);
        await Assert.ThrowsAsync<ApiException>(() => cluster.Grains.GetGrain<IAuthGrain>(0).AuthenticateAsync(ClusterFixture.AdminUsername, "wrong"));

        // Install is refused once set up.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cluster.Grains.GetGrain<ISystemGrain>(Guid.Empty)
            .InstallAsync(ClusterFixture.CreateInstallConfiguration().AsImmutable()));
    }

    [Fact]
    public async Task SecondStart_KeepsTheData_MigrationsRepeatSafely()
    {
        // Grain calls below run as the signed-in admin.
        cluster.SignIn();
        // A flag stored through its grain, to be read back after the restart.
        await cluster.Grains.GetGrain<ISystemFlagsGrain>(Guid.Empty)
            .SetAsync(new SystemFlag("tests.restart", "kept", DateTime.UtcNow).AsImmutable(), default);
        // A grain state row written straight to the repository, bypassing grains, to check the
        // stored bytes survive the migrations unchanged.
        await cluster.Services.GetRequiredService<IGrainStateRepository>()
            .WriteStateAsync(new GrainState { Key = "tests", Type = "restart", Version = "1", ETag = "e1", Data = [1, 2, 3] });
        // Cleared so that "Bootstrap complete" below can only come from the restart.
        cluster.Logs.Clear();

        await cluster.RestartAsync();

        // The migrations ran again without error and left the data as it was.
        Assert.True(cluster.Logs.Contains("Bootstrap complete"));
        var flags = (await cluster.Grains.GetGrain<ISystemFlagsGrain>(Guid.Empty).FetchAsync(default)).Value;
        Assert.Equal("kept", flags.Flags.Single(x => x.Key == "tests.restart").Value);
        // The null-conditional turns a missing row into a failed equality instead of an exception.
        var state = await cluster.Services.GetRequiredService<IGrainStateRepository>().ReadStateAsync("tests", "restart");
        Assert.Equal(new byte[] { 1, 2, 3 }, state?.Data);
        Assert.NotNull(await cluster.Grains.GetGrain<IAuthGrain>(0).AuthenticateAsync(ClusterFixture.AdminUsername, ClusterFixture.AdminPassword));
        // Exactly one user: bootstrapping again did not add a second admin.
        Assert.Equal(1, await CountUsersAsync());
    }

    /// <summary>
    /// count(*) always returns one row, which the SQLite provider reads as a long, hence the cast.
    /// </summary>
    private static async Task<long> CountUsersAsync()
    {
        await using var connection = new SqliteConnection($"Data Source={DatabaseFile};Mode=ReadOnly");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from users";
        return (long)(await command.ExecuteScalarAsync())!;
    }
}
