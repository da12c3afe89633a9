/*
 * Nested option types holding database connection settings (host, port, name and two credential
 * sets), all serializable by Orleans.
 */
namespace Pritador.Fusion.Infrastructure.Domain.System;

public partial class InstallConfiguration
{
[Orleans.GenerateSerializer]
[Orleans.Alias("Pritador.Fusion.Infrastructure.Domain.System.InstallConfiguration.DatabaseAccounts")]
public sealed record DatabaseAccountOptions
{
    /// <summary>
    /// Orleans identifies fields by these Id numbers, which must stay unique and unchanged.
    /// </summary>
    [Orleans.Id(0)] public string Username { get; init; }
    [Orleans.Id(1)] public string Password { get; init; }
}

[Orleans.Alias("Pritador.Fusion.Infrastructure.Domain.System.InstallConfiguration.DatabaseOptions")]
[Orleans.GenerateSerializer]
public sealed class DatabaseOptions
{
    [Orleans.Id(0)] public string Host { get; init; }
    [Orleans.Id(1)] public int Port { get; init; }
    [Orleans.Id(2)] public DatabaseAccountOptions Account { get; init; }
    [Orleans.Id(3)] public DatabaseAccountOptions Owner { get; init; }
    [Orleans.Id(4)] public bool UseExistingDatabase { get; init; }
    [Orleans.Id(5)] public string Name { get; init; }

}
}
