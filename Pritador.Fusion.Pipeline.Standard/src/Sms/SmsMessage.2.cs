/*
 * Carries SMS text plus target IDs, each a recipient or message-group ID.
 */
namespace Pritador.Fusion.Pipeline.Standard.Sms;

[GenerateSerializer]
public class SmsMessage
{
    [Id(0)]
    public string Text { get; init; } = string.Empty;
    
    [Id(1)] 
    public Guid[] Recipients { get; init; } = [];
}
