/*
 * A usage meter, by key: units used so far against units allowed.
 */
namespace Pritador.Licensing;

public readonly struct LicenseMeter(string key, uint used, uint allowed)
{
    public string Key => key;

    public uint Used => used;

    public uint Allowed => allowed;
}
