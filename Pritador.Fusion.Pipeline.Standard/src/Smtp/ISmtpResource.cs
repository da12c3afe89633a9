using Pritador.Fusion.Infrastructure.Grains;

namespace Pritador.Fusion.Pipeline.Standard.Smtp;

/// <summary>
/// The trait of a resource that sends e-mail through its configured SMTP server.
/// </summary>
public interface ISmtpResource : IResource
{
    Task SendEmailAsync(EmailMessage message, CancellationToken cancellationToken);
}
