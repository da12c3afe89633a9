/*
 * A licensed feature: its key, its data text and whether it is enabled.
 */
namespace Pritador.Licensing;

public readonly struct LicenseFeature(string key, string data, bool enabled)
{
    public string Key => key;

    public string Data => data;

    public bool Enabled => enabled;
}
