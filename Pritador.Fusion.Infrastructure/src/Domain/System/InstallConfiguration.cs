using Orleans;
using System.Diagnostics.CodeAnalysis;

namespace Pritador.Fusion.Infrastructure.Domain.System;

/// <summary>
/// Represents the installation configuration.
/// </summary>
[GenerateSerializer]
public partial class InstallConfiguration
{
    /// <summary>
    /// Database connection settings.
    /// </summary>
    [Id(0)]
    public DatabaseOptions? Database { get; set; }

    /// <summary>
    /// Security settings.
    /// </summary>
    [Id(1)]
    public SecurityOptions? Security { get; set; }

    /// <summary>
    /// License configuration.
    /// </summary>
    [Id(2)]
    public LicenseOptions? License { get; set; }

    /// <summary>
    /// Clustering configuration.
    /// </summary>
    [Id(3)]
    public ClusterOptions? Cluster { get; set; } = new();
}
