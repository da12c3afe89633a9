using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Pipeline.Standard.Sms;

/// <summary>
/// The trait of a resource that sends text messages to its configured recipients.
/// </summary>
public interface ISmsClient : IResourceTrait
{
    Task SendSmsAsync(SmsMessage message, CancellationToken cancellationToken);
}
