namespace Pritador.Fusion.Pipeline.Opc;

/// <summary>
/// Domain error codes of the OPC module (five-digit codes, domain codes in steps of ten).
/// </summary>
public static class OpcErrorCodes
{
    /// <summary>
    /// The server answered a request with a bad status.
    /// </summary>
    public const string OpcException = "00300";

    /// <summary>
    /// No session could be had with the resource's configuration.
    /// </summary>
    public const string ConfigurationNotFound = "00310";
}
