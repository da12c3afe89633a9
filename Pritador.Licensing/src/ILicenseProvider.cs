/*
 * Declares a licence server client's operations: reading the current license, online and offline
 * activation and deactivation, trials, usage meters, and fingerprint and version settings, each
 * reporting a LicenseResult. Offline work is an exchange of bytes: a Generate...Request method
 * produces request data, and the server's response comes back wrapped in a LicenseActivation.
 */
namespace Pritador.Licensing;

/// <summary>
/// A licence server client. Operations report a <see cref="LicenseResult" />; a provider failure is
/// thrown as a <see cref="LicenseException" />.
/// </summary>
public interface ILicenseProvider : IDisposable
{
    event EventHandler<LicenseEventArgs>? LicenseUpdated;

    License GetLicense();

    LicenseActivationData GenerateOfflineTrialActivationRequest();

    LicenseActivationData GenerateOfflineActivationRequest(LicenseActivation activation);

    LicenseActivationData GenerateOfflineDeactivationRequest(LicenseActivation activation);

    LicenseResult SetCustomFingerprint(string value);

    LicenseResult SetApplicationVersion(string value);

    LicenseResult Refresh();

    LicenseResult Reset();

    LicenseResult ActivateUnverifiedTrial(TimeSpan duration);

    LicenseResult ActivateTrialOffline(LicenseActivation activation);

    LicenseResult ActivateTrialOnline();

    LicenseResult ActivateOnline(LicenseActivation activation);

    LicenseResult ActivateOffline(LicenseActivation activation);

    LicenseResult DeactivateOnline();

    LicenseResult IncrementMeter(string key, uint count = 1);

    LicenseResult DecrementMeter(string key, uint count = 1);
}
