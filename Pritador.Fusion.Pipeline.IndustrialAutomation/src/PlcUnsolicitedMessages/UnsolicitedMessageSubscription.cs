namespace Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;

/// <summary>
///     Represents a subscription for unsolicited messages.
/// </summary>
[GenerateSerializer]
public class UnsolicitedMessageSubscription
{
    /// <summary>
    ///     Gets or sets the filters for the unsolicited message subscription.
    /// </summary>
    [Id(0)]
    public IReadOnlyCollection<Guid> Filters { get; set; } = Array.Empty<Guid>();
}
