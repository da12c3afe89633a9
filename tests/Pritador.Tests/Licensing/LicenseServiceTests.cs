/*
 * Checks how LicenseService turns a provider's licence into the API licence: its status, its type,
 * the demo expiry, the per-kind meters and the set of licensed entity ids. Each test builds a
 * service over one of two providers. One is the CryptlexLicenseProvider, pointed at an empty
 * temporary directory, which refuses every activation. The other is MockLicenseProvider, shaped
 * through its options. Allocations go in through UpdateLicenseAsync before GetLicenseAsync, so the
 * meters count them. The temporary directory belongs to one test instance and is removed in
 * Dispose.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using LicenseMeter = Pritador.Fusion.Infrastructure.Domain.Licensing.LicenseMeter;
using Pritador.Fusion.Service.Services;
using Pritador.Licensing;
using Pritador.Licensing.Cryptlex;
using LicenseStatus = Pritador.Fusion.Infrastructure.Domain.Licensing.LicenseStatus;

namespace Pritador.Tests.Licensing;

/// <summary>
/// LicenseService turns the provider's licence into the API licence the grains and filters check.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a new, empty directory, so the provider never finds data left by
    /// another test.
    /// </summary>
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("license-service-").FullName;

    /// <summary>
    /// The delete is recursive and removes whatever the provider wrote there during the test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dataDirectory, true);

    /// <summary>
    /// Dashboard allocations come first, then resource allocations, each with a new Guid. For
    /// example, Allocations(2, 1) gives three entries: two of DashboardKind and one of
    /// ResourceKind.
    /// </summary>
    private static LicenseAllocation[] Allocations(int dashboards, int resources) =>
        Enumerable.Range(0, dashboards).Select(_ => new LicenseAllocation { EntityType = LicenseConstants.DashboardKind, EntityId = Guid.NewGuid() })
            .Concat(Enumerable.Range(0, resources).Select(_ => new LicenseAllocation { EntityType = LicenseConstants.ResourceKind, EntityId = Guid.NewGuid() }))
            .ToArray();

    /// <summary>The project's MockLicenseProvider, shaped by its options (test use only).</summary>
    private static LicenseService WithMock(string kind, string status, int daysUntilExpiration)
    {
        // The options are bound through a service collection, so the provider receives an
        // IOptionsMonitor as it would under dependency injection. The lambda sets all three fields
        // by tuple assignment.
        var options = new ServiceCollection()
            .Configure<MockLicenseProvider.Options>(o => (o.LicenseKind, o.LicenseStatus, o.DaysUntilExpiration) = (kind, status, daysUntilExpiration))
            .BuildServiceProvider()
            .GetRequiredService<IOptionsMonitor<MockLicenseProvider.Options>>();
        return new LicenseService(new MockLicenseProvider(options), NullLogger<LicenseService>.Instance);
    }

    /// <summary>
    /// With no activation data, the licence is Invalid and Standard, and its demo expiry lies one
    /// DemoCheckPeriod ahead. Its meters have limit -1 and a used count equal to the allocations of
    /// each kind.
    /// </summary>
    [Fact]
    public async Task RefusingProvider_ReportsUnlicensedDemo_WithUncappedMeters()
    {
        var service = new LicenseService(new CryptlexLicenseProvider(new CryptlexLicenseProvider.Options
        {
            DataDirectory = _dataDirectory,
            ProductId = "product",
            ProductData = "data",
            KnownMetadata = [LicenseMetadata.Dashboards, LicenseMetadata.Resources]
        }), NullLogger<LicenseService>.Instance);
        var allocations = Allocations(2, 1);

        await service.UpdateLicenseAsync(allocations);
        var license = await service.GetLicenseAsync();

        Assert.Equal(LicenseStatus.Invalid, license.Status);
        Assert.NotEqual(LicenseStatus.Active, license.Status);
        Assert.Equal(LicenseType.Standard, license.LicenseType);
        // The window allows up to ten seconds between the service setting the expiry and this
        // check.
        Assert.InRange(license.DemoDateExpires, DateTime.UtcNow.Add(LicenseConstants.DemoCheckPeriod).AddSeconds(-10), DateTime.UtcNow.Add(LicenseConstants.DemoCheckPeriod));
        // A meter is (name, limit, used). Here the limit is -1, uncapped, and the two dashboard
        // allocations are counted as used.
        Assert.Equal(new LicenseMeter(LicenseMetadata.Dashboards, -1, 2), license.Meter(LicenseMetadata.Dashboards));
        Assert.Equal(new LicenseMeter(LicenseMetadata.Resources, -1, 1), license.Meter(LicenseMetadata.Resources));
        Assert.True(license.LicensedEntities.SetEquals(allocations.Select(x => x.EntityId)));

        // Every activation is refused, and the licence stays unlicensed.
        Assert.False(await service.ActivateTrialAsync());
        // An online activation with a key is refused too, and the status read afterwards is still
        // Invalid.
        Assert.False(await service.ActivateOnlineAsync(new LicenseActivation("AAAA-BBBB")));
        Assert.Equal(LicenseStatus.Invalid, (await service.GetLicenseAsync()).Status);
    }

    /// <summary>
    /// A negative day count means the licence has already expired. Since -29 stays OK and -31 is
    /// Expired, the grace boundary lies between them. Suspended and Blacklisted map to Blocked,
    /// Revoked and Inactive map to Invalid, and a Trial maps to Demo.
    /// </summary>
    [Theory]
    [InlineData("Full", "Active", 10, LicenseStatus.OK)]
    [InlineData("Full", "Active", -29, LicenseStatus.OK)]       // expired, still in the 30-day grace period
    [InlineData("Full", "Active", -31, LicenseStatus.Expired)]  // grace period over
    [InlineData("Full", "Suspended", 10, LicenseStatus.Blocked)]
    [InlineData("Full", "Blacklisted", 10, LicenseStatus.Blocked)]
    [InlineData("Full", "Revoked", 10, LicenseStatus.Invalid)]
    [InlineData("Full", "Inactive", 10, LicenseStatus.Invalid)]
    [InlineData("Trial", "Trial", 10, LicenseStatus.Demo)]
    public async Task Status_FollowsProviderStatusAndGracePeriod(string kind, string status, int days, LicenseStatus expected)
    {
        var license = await WithMock(kind, status, days).GetLicenseAsync();

        // Every expected status other than OK must come with a demo expiry. An OK licence must
        // leave it at default.
        Assert.Equal(expected, license.Status);
        // Only a licence that is not OK gets a demo expiry.
        Assert.Equal(expected != LicenseStatus.OK, license.DemoDateExpires != default);
    }

    [Fact]
    public async Task Meters_ComeFromMetadataForAnActiveFullLicence_AndAreUncappedForATrial()
    {
        // Seven dashboards and two resources go to both services, so the same usage can be
        // compared under two licence kinds.
        var allocations = Allocations(7, 2);
        var full = WithMock("Full", "Active", 10);
        // The status is Active here as well, so only the kind Trial separates this service from
        // the full one.
        var trial = WithMock("Trial", "Active", 10);

        await full.UpdateLicenseAsync(allocations);
        await trial.UpdateLicenseAsync(allocations);
        var fullLicense = await full.GetLicenseAsync();
        var trialLicense = await trial.GetLicenseAsync();

        // The full licence takes a limit of 5 from its metadata but reports the 7 allocated
        // dashboards as used, so usage can exceed the limit.
        Assert.Equal(new LicenseMeter(LicenseMetadata.Dashboards, 5, 7), fullLicense.Meter(LicenseMetadata.Dashboards));
        Assert.Equal(new LicenseMeter(LicenseMetadata.Resources, 5, 2), fullLicense.Meter(LicenseMetadata.Resources));
        Assert.Equal(LicenseType.Standard, fullLicense.LicenseType);
        // All 7 + 2 allocations are licensed entities, even though the dashboard count is over its
        // limit.
        Assert.Equal(9, fullLicense.LicensedEntities.Count);
        // The trial ignores the metadata limit and reports -1, while still counting the 7
        // dashboards.
        Assert.Equal(new LicenseMeter(LicenseMetadata.Dashboards, -1, 7), trialLicense.Meter(LicenseMetadata.Dashboards));
        Assert.Equal(LicenseType.Trial, trialLicense.LicenseType);
    }
}
