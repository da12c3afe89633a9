/*
 * One configured SMS target; entries whose PhoneNumber is blank are skipped when sending.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Standard.Sms;

public class SmsRecipient
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? PhoneNumber { get; set; }
}
