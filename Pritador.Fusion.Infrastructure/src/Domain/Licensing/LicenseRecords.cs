using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Licensing;

/// <summary>
/// These records are marked Immutable for Orleans serialization, so instances may be passed without
/// copying. Keep every property init-only.
/// </summary>
[GenerateSerializer]
[Immutable]
public record Licensee
{
    [Id(0)]
    public string Name { get; init; }
    
    [Id(1)]
    public string Company { get; init; }

    public Licensee(string Name, string Company)
    {
        this.Name = Name;
        this.Company = Company;
    }

    public void Deconstruct(out string Name, out string Company)
    {
        Name = this.Name;
        Company = this.Company;
    }
}

[GenerateSerializer]
[Immutable]
public record LicenseMeter
{
    [Id(0)]
    public string Name { get; init; }

    [Id(1)]
    public int Allowed { get; init; }

    /// <summary>
    /// Neither count is validated, so Used may exceed Allowed and either may be negative.
    /// </summary>
    [Id(2)]
    public int Used { get; init; }

    public LicenseMeter(string Name, int Allowed, int Used)
    {
        this.Name = Name;
        this.Allowed = Allowed;
        this.Used = Used;
    }

    public void Deconstruct(out string Name, out int Allowed, out int Used)
    {
        Name = this.Name;
        Allowed = this.Allowed;
        Used = this.Used;
    }
}

[GenerateSerializer]
[Immutable]
public record LicenseActivationRequest
{
    [Id(0)]
    public bool Online { get; init; }

    [Id(1)]
    public string? LicenseKey { get; init; }

    [Id(2)]
    public string? ActivationData { get; init; }

    /// <summary>
    /// ActivationData is null when it is omitted.
    /// </summary>
    public LicenseActivationRequest(bool Online, string LicenseKey, string? ActivationData = null)
    {
        this.Online = Online;
        this.LicenseKey = LicenseKey;
        this.ActivationData = ActivationData;
    }

    public void Deconstruct(out bool Online, out string? LicenseKey, out string? ActivationData)
    {
        Online = this.Online;
        LicenseKey = this.LicenseKey;
        ActivationData = this.ActivationData;
    }
}

[GenerateSerializer]
[Immutable]
public record LicenseActivationResponse
{
    [Id(0)]
    public bool Success { get; init; }
    
    [Id(1)]
    public License? License { get; init; }
    
    [Id(2)]
    public string? Error { get; init; }

    /// <summary>
    /// Success, License and Error are set independently, and nothing ties Success to whether
    /// License or Error is present.
    /// </summary>
    public LicenseActivationResponse(bool Success, License? License, string? Error = null)
    {
        this.Success = Success;
        this.License = License;
        this.Error = Error;
    }

    public void Deconstruct(out bool Success, out License? License, out string? Error)
    {
        Success = this.Success;
        License = this.License;
        Error = this.Error;
    }
}
