// Stand-in for the LexActivator licence-server client (namespace Cryptlex), which is not served here.
// It ALWAYS REFUSES: no licence or trial is ever genuine, every activation, trial and deactivation
// fails, the getters of licence data fail as they do on an unlicensed machine (they throw a
// LexActivatorException, or return 0 for an expiry date), and the setters keep nothing. No key,
// setting, file or date makes it grant a licence.
// Only the members that Pritador.Licensing.Cryptlex calls are written, from those callers.
namespace Cryptlex;

public static class LexActivator
{
    /// <summary>
    /// The code of every refusal: no licence, no trial, no such data.
    /// </summary>
    private const int Fail = 1;

    public enum PermissionFlags
    {
        LA_USER
    }

    public delegate void CallbackType(uint status);

    public static void SetLicenseCallback(CallbackType? callback)
    {
    }

    public static void SetDataDirectory(string directoryPath)
    {
    }

    public static void SetCryptlexHost(string host)
    {
    }

    public static void SetNetworkProxy(string proxy)
    {
    }

    public static void SetProductData(string productData)
    {
    }

    public static void SetProductId(string productId, PermissionFlags flags)
    {
    }

    public static void SetAppVersion(string appVersion)
    {
    }

    public static void SetReleaseVersion(string releaseVersion)
    {
    }

    public static void SetLicenseKey(string licenseKey)
    {
    }

    public static void SetCustomDeviceFingerprint(string fingerprint)
    {
    }

    public static int IsLicenseGenuine() => Fail;

    public static int IsTrialGenuine() => Fail;

    public static int IsLocalTrialGenuine() => Fail;

    public static int ActivateLicense() => Fail;

    public static int ActivateLicenseOffline(string filePath) => Fail;

    public static int ActivateTrial() => Fail;

    public static int ActivateTrialOffline(string filePath) => Fail;

    public static int ActivateLocalTrial(uint trialLength) => Fail;

    public static int DeactivateLicense() => Fail;

    public static void Reset()
    {
    }

    public static void GenerateOfflineActivationRequest(string filePath) => throw Refused();

    public static void GenerateOfflineTrialActivationRequest(string filePath) => throw Refused();

    public static void GenerateOfflineDeactivationRequest(string filePath) => throw Refused();

    public static void IncrementActivationMeterAttributeUses(string name, uint increment) => throw Refused();

    public static void DecrementActivationMeterAttributeUses(string name, uint decrement) => throw Refused();

    public static string GetLicenseKey() => throw Refused();

    public static ActivationMode GetActivationMode() => throw Refused();

    public static uint GetLicenseExpiryDate() => 0;

    public static uint GetTrialExpiryDate() => 0;

    public static uint GetLocalTrialExpiryDate() => 0;

    public static string GetLicenseUserCompany() => throw Refused();

    public static string GetLicenseUserName() => throw Refused();

    public static string GetLicenseUserEmail() => throw Refused();

    public static string GetLicenseMetadata(string key) => throw Refused();

    public static FeatureFlag GetProductVersionFeatureFlag(string name) => throw Refused();

    public static MeterAttribute GetLicenseMeterAttribute(string name) => throw Refused();

    private static LexActivatorException Refused() => new(Fail, "No licence is activated on this machine.");
}

public class LexActivatorException(int code, string message) : Exception(message)
{
    public int Code => code;
}

public class ActivationMode
{
    public string CurrentMode { get; init; } = string.Empty;
}

public class FeatureFlag
{
    public string Name { get; init; } = string.Empty;

    public string Data { get; init; } = string.Empty;

    public bool Enabled { get; init; }
}

public class MeterAttribute
{
    public string Name { get; init; } = string.Empty;

    public uint AllowedUses { get; init; }

    public uint TotalUses { get; init; }
}
