/*
 * Implements ILicenseProvider without contacting any licensing backend. Each activation,
 * deactivation, meter and setting call returns a successful LicenseResult, and the offline request
 * generators return default data. GetLicense builds a new license on every call from the current
 * Options values, so a configuration change affects the next license read. The license always uses
 * online activation mode and carries dashboard and resource limits of 5.
 */
using System;
using System.Collections.Immutable;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Licensing;
using Microsoft.Extensions.Options;
using License = Pritador.Licensing.License;
using LicenseMeter = Pritador.Licensing.LicenseMeter;
using LicenseStatus = Pritador.Licensing.LicenseStatus;

namespace Pritador.Fusion.Service.Services;

public class MockLicenseProvider : ILicenseProvider
{
    public MockLicenseProvider(IOptionsMonitor<Options> options)
    {
        Option = options;
    }

    public event EventHandler<LicenseEventArgs>? LicenseUpdated;

    /// <summary>
    /// Kept as a monitor rather than a fixed value so GetLicense reads CurrentValue each time.
    /// </summary>
    private IOptionsMonitor<Options> Option { get; }

    public LicenseResult ActivateOffline(LicenseActivation activation)
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult ActivateOnline(LicenseActivation activation)
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult ActivateTrialOffline(LicenseActivation activation)
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult ActivateTrialOnline()
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult ActivateUnverifiedTrial(TimeSpan interval)
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult DeactivateOnline()
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult DecrementMeter(string key, uint count = 1)
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public void Dispose()
    {

    }

    public LicenseActivationData GenerateOfflineActivationRequest(LicenseActivation activation)
    {
        // LicenseService decodes the Data of whatever this returns as UTF-8 text.
        return default;
    }

    public LicenseActivationData GenerateOfflineDeactivationRequest(LicenseActivation activation)
    {
        return default;
    }

    public LicenseActivationData GenerateOfflineTrialActivationRequest()
    {
        return default;
    }

    public License GetLicense()
    {
        // Read once per call so status, kind and expiry all come from the same configuration
        // values.
        var option = Option.CurrentValue;

        // Parsing ignores case; a null or unknown name in options throws, which LicenseService
        // logs and turns into an API error with code 00100.
        var status = (LicenseStatus)Enum.Parse(typeof(LicenseStatus), option.LicenseStatus, true);
        var kind = (LicenseKind)Enum.Parse(typeof(LicenseKind), option.LicenseKind, true);
        // A negative DaysUntilExpiration gives a past date, e.g. -3 means three days ago, and the
        // check below then marks the license Expired.
        var dateExpires = DateTime.UtcNow.AddDays(option.DaysUntilExpiration);

        // Overrides the configured status whenever the computed expiry is already past.
        if (dateExpires < DateTime.UtcNow)
            status = LicenseStatus.Expired;

        // Both metadata limits are fixed at 5, so LicenseService reports totals of 5 unless the
        // license is a trial or inactive.
        var license = new License
        {
            Kind = kind,
            Mode = LicenseActivationMode.Online,
            Status = status,
            DateExpires = dateExpires,
            DateLastUpdated = DateTime.UtcNow.AddDays(-1),
            IssuedTo = new LicenseUser("Example Vendor", "DEBUG", "support@vendor.example"),
            LicenseKey = "000000-000000-000000-000000-000000-000000",
            Metadata = ImmutableDictionary<string, LicenseMetadataValue>.Empty.Add(LicenseMetadata.Dashboards, new LicenseMetadataValue("5"))
                .Add(LicenseMetadata.Resources, new LicenseMetadataValue("5")),
            Features = ImmutableList<LicenseFeature>.Empty,
            Meters = ImmutableList<LicenseMeter>.Empty
        };

        return license;
    }

    public LicenseResult IncrementMeter(string key, uint count = 1)
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult Refresh()
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult Reset()
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult SetApplicationVersion(string value)
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    public LicenseResult SetCustomFingerprint(string value)
    {
        return new LicenseResult(true, 0, LicenseResultCode.Success);
    }

    /// <summary>
    /// Bound from configuration; LicenseKind and LicenseStatus must name members of the library's
    /// LicenseKind and LicenseStatus enums, matched ignoring case.
    /// </summary>
    public class Options
    {
        public string? LicenseKind { get; set; }

        public string? LicenseStatus { get; set; }

        /// <summary>
        /// Added as days to the current UTC time whenever a license is built.
        /// </summary>
        public int DaysUntilExpiration { get; set; }
    }
}
