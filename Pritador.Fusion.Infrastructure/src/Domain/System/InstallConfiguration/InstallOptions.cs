using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.System;

public partial class InstallConfiguration
{
    /// <summary>
    /// Session, certificate, host and administrator account settings of an installation.
    /// </summary>
    [GenerateSerializer]
    public sealed class SecurityOptions
    {
        [Id(0)] public TimeSpan SessionTimeout { get; set; }
        [Id(1)] public CertificateOptions Certificate { get; set; } = new();
        [Id(2)] public List<string>? AllowedHosts { get; set; }
        [Id(3)] public AccountOptions Account { get; set; } = new();
    }

    /// <summary>
    /// Subject fields of the self-signed certificate made at install, and its password.
    /// </summary>
    [GenerateSerializer]
    public sealed class CertificateOptions
    {
        [Id(0)] public string? Password { get; set; }
        [Id(1)] public string? Issuer { get; set; }
        [Id(2)] public string? OrganizationName { get; set; }
        [Id(3)] public string? Locality { get; set; }
        [Id(4)] public string? State { get; set; }
        [Id(5)] public string? Country { get; set; }
    }

    /// <summary>
    /// The administrator account created at install.
    /// </summary>
    [GenerateSerializer]
    public sealed class AccountOptions
    {
        [Id(0)] public string Username { get; set; } = string.Empty;
        [Id(1)] public string Password { get; set; } = string.Empty;
    }

    /// <summary>
    /// How the licence is activated at install; Key is used by a manual activation.
    /// </summary>
    [GenerateSerializer]
    public sealed class LicenseOptions
    {
        [Id(0)] public LicenseActivationType ActivationType { get; set; }
        [Id(1)] public string? Key { get; set; }
    }

    public enum LicenseActivationType
    {
        Manual,
        Trial,
        Skip
    }

    [GenerateSerializer]
    public sealed class ClusterOptions
    {
        [Id(0)] public bool Standalone { get; set; }
        [Id(1)] public string InstanceName { get; set; } = string.Empty;
        [Id(2)] public string Name { get; set; } = string.Empty;
    }
}
