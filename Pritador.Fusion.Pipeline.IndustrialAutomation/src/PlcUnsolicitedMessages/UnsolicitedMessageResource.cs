namespace Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;

/// <summary>
///     Represents the options for an unsolicited message resource.
/// </summary>
public class UnsolicitedMessageResource
{
    /// <summary>
    ///     Gets or sets the port.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    ///     Gets or sets the maps.
    /// </summary>
    public UnsolicitedMessageFilter[] Maps { get; set; } = null!;
}
