namespace Pritador.Licensing;

/// <summary>
/// A licence key, with the server's response for an offline activation.
/// </summary>
public class LicenseActivation
{
    public LicenseActivation(string licenseKey)
    {
        LicenseKey = licenseKey;
    }

    public LicenseActivation(string licenseKey, LicenseActivationData activationData)
    {
        LicenseKey = licenseKey;
        ActivationData = activationData;
    }

    public string LicenseKey { get; }

    public LicenseActivationData? ActivationData { get; }
}
