/*
 * Passes a License to event handlers, with Changed defaulting to true.
 */
namespace Pritador.Licensing;

public class LicenseEventArgs(License license, bool changed = true) : EventArgs
{
    public License License => license;

    public bool Changed => changed;
}
