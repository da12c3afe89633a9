/*
 * Runs CryptlexLicenseProvider and checks the empty licence it reports, the failure codes of each
 * activation path and the input checks made before any activation goes out. Each test instance
 * gets its own temporary data directory. The directory is created in a field initializer and
 * deleted with all its contents in Dispose.
 */
using Pritador.Licensing;
using Pritador.Licensing.Cryptlex;

namespace Pritador.Tests.Licensing;

/// <summary>
/// CryptlexLicenseProvider over the LexActivator stand-in, which refuses every licence.
/// </summary>
public sealed class CryptlexLicenseProviderTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so every test gets a fresh directory.
    /// </summary>
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("licensing-").FullName;

    /// <summary>
    /// The recursive delete also removes anything the provider left behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_dataDirectory, true);

    private CryptlexLicenseProvider CreateProvider() => new(new CryptlexLicenseProvider.Options
    {
        DataDirectory = _dataDirectory,
        ProductId = "product",
        ProductData = "data",
        KnownFeatures = ["scripting"],
        KnownMeters = ["dashboards", "resources"],
        KnownMetadata = ["dashboards", "resources"]
    });

    /// <summary>
    /// Non-empty offline activation data, so that the offline calls below pass their input checks.
    /// </summary>
    private static readonly LicenseActivationData Response = new("response"u8.ToArray());

    [Fact]
    public void GetLicense_ReportsNoLicence()
    {
        using var provider = CreateProvider();
        LicenseEventArgs? updated = null;
        provider.LicenseUpdated += (_, e) => updated = e;

        var license = provider.GetLicense();

        Assert.Equal(LicenseKind.None, license.Kind);
        Assert.Equal(LicenseStatus.Inactive, license.Status);
        Assert.Equal(LicenseActivationMode.None, license.Mode);
        Assert.Equal(string.Empty, license.LicenseKey);
        Assert.Equal(DateTime.MinValue, license.DateExpires);
        Assert.Null(license.IssuedTo);
        Assert.Empty(license.Features);
        Assert.Empty(license.Meters);
        Assert.Empty(license.Metadata);
        // An absent metadata entry converts to 0.
        Assert.Equal(0, license.GetMetadata("resources").ToInt32());
        Assert.False(license.IsAnyTrial);
        // Without an active licence, even a 30-day grace period does not count as active.
        Assert.False(license.IsActiveOrInGracePeriod(DateTime.UtcNow, TimeSpan.FromDays(30)));

        // Refresh of a licence that is not activated online only re-reads it.
        Assert.True(provider.Refresh().IsSuccess);
        Assert.NotNull(updated);
        Assert.True(updated.Changed);
        Assert.Equal(LicenseKind.None, updated.License.Kind);
    }

    [Fact]
    public void Activation_IsRefused_OnlineOfflineAndTrial()
    {
        using var provider = CreateProvider();

        var results = new[]
        {
            provider.ActivateOnline(new LicenseActivation("KEY-1")),
            provider.ActivateOffline(new LicenseActivation("KEY-1", Response)),
            provider.ActivateTrialOnline(),
            provider.ActivateTrialOffline(new LicenseActivation("KEY-1", Response)),
            provider.ActivateUnverifiedTrial(TimeSpan.FromDays(30)),
            provider.DeactivateOnline()
        };

        // Every path reports ProviderError together with the provider's own non-zero code, instead
        // of throwing.
        Assert.All(results, result =>
        {
            Assert.False(result.IsSuccess);
            Assert.Equal(LicenseResultCode.ProviderError, result.ResultCode);
            Assert.NotEqual(0, result.ProviderResultCode);
        });

        // Generating an offline request throws, instead of returning a failed result.
        var request = Assert.Throws<LicenseException>(() => provider.GenerateOfflineActivationRequest(new LicenseActivation("KEY-1")));
        Assert.Equal(LicenseResultCode.ProviderError, request.ResultCode);

        var license = provider.GetLicense();
        Assert.Equal(LicenseKind.None, license.Kind);
        Assert.Equal(LicenseStatus.Inactive, license.Status);
        // The offline responses written for the server are deleted again.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dataDirectory));
    }

    [Fact]
    public void Activation_WithMissingInput_IsRejectedBeforeTheServer()
    {
        using var provider = CreateProvider();

        // Offline activation without response data is refused as InvalidInput, with provider code
        // -1 unlike the non-zero provider codes above.
        var offline = Assert.Throws<LicenseException>(() => provider.ActivateOffline(new LicenseActivation("KEY-1")));
        Assert.Equal(LicenseResultCode.InvalidInput, offline.ResultCode);
        Assert.Equal(-1, offline.ProviderResultCode);

        // Empty data counts as missing as well.
        var trial = Assert.Throws<LicenseException>(() => provider.ActivateTrialOffline(new LicenseActivation("KEY-1", new LicenseActivationData([]))));
        Assert.Equal(LicenseResultCode.InvalidInput, trial.ResultCode);

        // An empty key throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => provider.ActivateOnline(new LicenseActivation(string.Empty)));
        // A 12-hour unverified trial is rejected with ArgumentException, whereas the 30-day trial
        // in the test above got past this check.
        Assert.Throws<ArgumentException>(() => provider.ActivateUnverifiedTrial(TimeSpan.FromHours(12)));
    }
}
