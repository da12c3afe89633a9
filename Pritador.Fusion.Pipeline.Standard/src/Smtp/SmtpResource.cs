/*
 * Sends plain-text email through an SMTP server using MailKit. InitializeAsync registers the
 * ISmtpResource trait, and ConfigureAsync checks the host and port and stores the settings.
 * SendEmailAsync needs those stored settings: it builds a MimeMessage, maps the authentication
 * mode to a socket security option, connects, authenticates unless the mode is None, sends, and
 * then disconnects in a finally block. Failures during connect, authenticate and send are logged
 * and rethrown as API exceptions that carry an "errorCode" metadata value. Cancellation is
 * rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Text;
using static Pritador.Fusion.Pipeline.Standard.EmailOperator;

namespace Pritador.Fusion.Pipeline.Standard.Smtp
{
    internal class SmtpResource : ISmtpResource
    {
        private ILogger<SmtpResource> logger;

        public SmtpResource(ILogger<SmtpResource> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Set only by ConfigureAsync, and only after validation passes. While it is null,
        /// SendEmailAsync refuses to run.
        /// </summary>
        private SmtpResourceConfiguration Configuration { get; set; }

        public Task ConfigureAsync(IResourceContext context)
        {
            var configuration = context.Resource.Configuration.GetConfiguration<SmtpResourceConfiguration>();
            // A missing configuration is not an error here. The method returns without touching
            // Configuration, so any earlier value stays in place.
            if (configuration == null)
            {
                return Task.CompletedTask;
            }

            // Null or empty hosts are rejected before anything is stored. A failed call therefore
            // never overwrites a configuration that was already valid.
            if (string.IsNullOrEmpty(configuration.Host))
            {
                logger.LogError("Invalid SMTP resource configuration: host name is not configured");
                throw new ApiExceptionBuilder()
                    .Code("00003")
                    .Message("Invalid SMTP resource configuration: host name is not configured")
                    .Build();
            }

            // The range is inclusive at both ends. For example, 0 and 65536 throw, while 1, 25 and
            // 65535 pass.
            if (configuration.Port < 1 || configuration.Port > 65535)
            {
                string message = $"Invalid SMTP resource configuration: SMTP Port must be between 1 and 65535 (inclusive), received value '{configuration.Port}' .";
                logger.LogError(message);
                throw new ApiExceptionBuilder()
                    .Code("00003")
                    .Message(message)
                    .Build();
            }

            // Reached only after both checks pass, so a stored configuration always has a host and
            // a port between 1 and 65535.
            Configuration = configuration;
            return Task.CompletedTask;
        }

        /// <summary>
        /// There is nothing to release: each send creates and disposes its own SmtpClient.
        /// </summary>
        public void Dispose()
        {
        }

        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        public Task InitializeAsync(IResourceContext context)
        {
            // Only registers the trait with the context. Settings are read later, in
            // ConfigureAsync.
            context.RegisterTrait<ISmtpResource>();
            return Task.CompletedTask;
        }

        [Licensable]
        public async Task SendEmailAsync(EmailMessage message, CancellationToken cancellationToken)
        {
            // Guards against sending before ConfigureAsync has stored a configuration, including
            // the case where the context supplied none.
            if (Configuration == null)
            {
                throw new InvalidOperationException("Resource is not configured");
            }

            // A fresh client is used for every call. It is disposed when the method exits, after
            // the finally block has attempted to disconnect.
            using var client = new SmtpClient();

            // A null subject becomes "Notice" and a null body becomes empty text. The body is
            // always sent as plain text.
            var email = new MimeMessage
            {
                Subject = message.Subject ?? "Notice",
                Body = new TextPart(TextFormat.Text)
                {
                    Text = message.Body ?? string.Empty,
                },
            };
            // These address parses run before the try block. A malformed sender or recipient
            // therefore escapes as MimeKit's own exception, is not converted to an API exception,
            // and no disconnect is attempted.
            email.From.Add(MailboxAddress.Parse(message.Sender));
            email.To.AddRange(message.Recipients.Select(MailboxAddress.Parse));

            SecureSocketOptions sslOption;
            // None and Plain both connect without TLS. Auto lets MailKit choose, Ssl starts TLS as
            // soon as the socket opens, and Tls upgrades the connection with STARTTLS.
            switch (Configuration.AuthenticationMode)
            {
                case AuthenticationMode.None:
                case AuthenticationMode.Plain:
                    sslOption = SecureSocketOptions.None;
                    break;
                case AuthenticationMode.Auto:
                    sslOption = SecureSocketOptions.Auto;
                    break;
                case AuthenticationMode.Ssl:
                    sslOption = SecureSocketOptions.SslOnConnect;
                    break;
                case AuthenticationMode.Tls:
                    sslOption = SecureSocketOptions.StartTls;
                    break;
                default:
                    // This throw happens outside the try block, so an unknown mode reaches the
                    // caller as a raw ArgumentException rather than as the InvalidConfiguration
                    // API error.
                    throw new ArgumentException($"Did not expect authentication mode '{Configuration.AuthenticationMode}'");
            }
            try
            {
                logger.LogTrace("Connecting...");
                await client.ConnectAsync(Configuration.Host, Configuration.Port, sslOption, cancellationToken);
                logger.LogTrace("Connected. Authenticating...");
                // Only None skips login. Plain, Auto, Ssl and Tls all send UserName and
                // UserPassword.
                if (Configuration.AuthenticationMode != AuthenticationMode.None)
                {
                    await client.AuthenticateAsync(Configuration.UserName, Configuration.UserPassword, cancellationToken);
                    logger.LogTrace("Authenticated. Sending email...");
                }

                await client.SendAsync(email, cancellationToken);

                logger.LogTrace("Sent email. Closing connection...");
            }
            catch (CommandException ce)
            {
                // Every delivery failure uses the general code "00000" except
                // NotSupportedException and ArgumentException, which use "00003". The errorCode
                // metadata is what tells callers the cause apart.
                logger.LogError(ce, "Failed to deliver SMTP message: command error");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.CommandError)
                    .Message("Failed to deliver SMTP message: command error")
                    .Build();
            }
            catch (FolderNotFoundException fe)
            {
                // Folder-not-found, folder-not-open and message-not-found all report CommandError.
                // Only the log and message text differ.
                logger.LogError(fe, "Failed to deliver SMTP message: folder not found");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.CommandError)
                    .Message("Failed to deliver SMTP message: folder not found")
                    .Build();
            }
            catch (FolderNotOpenException fo)
            {
                logger.LogError(fo, "Failed to deliver SMTP message: folder not open");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.CommandError)
                    .Message("Failed to deliver SMTP message: folder not open")
                    .Build();
            }
            catch (MessageNotFoundException mn)
            {
                logger.LogError(mn, "Failed to deliver SMTP message: message not found");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.CommandError)
                    .Message("Failed to deliver SMTP message: message not found")
                    .Build();
            }
            catch (ProtocolException pe)
            {
                // Maps to ProtocolError, which is the only catch that produces this metadata
                // value.
                logger.LogError(pe, "Failed to deliver SMTP message: protocol error");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.ProtocolError)
                    .Message("Failed to deliver SMTP message: protocol error")
                    .Build();
            }
            catch (ServiceNotAuthenticatedException sa)
            {
                // This catch, MailKit's AuthenticationException and SslHandshakeException all
                // report AuthenticationError. Callers can therefore tell a TLS handshake failure
                // from a rejected login only by the message text.
                logger.LogError(sa, "Failed to deliver SMTP message: authentication error");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.AuthenticationError)
                    .Message("Failed to deliver SMTP message: authentication error")
                    .Build();
            }
            catch (ServiceNotConnectedException sc)
            {
                logger.LogError(sc, "Failed to deliver SMTP message: service not connected");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.ServiceNotConnected)
                    .Message("Failed to deliver SMTP message: service not connected")
                    .Build();
            }
            catch (MailKit.Security.AuthenticationException ae)
            {
                logger.LogError(ae, "Failed to deliver SMTP message: authentication error");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.AuthenticationError)
                    .Message("Failed to deliver SMTP message: authentication error")
                    .Build();
            }
            catch (SslHandshakeException sl)
            {
                logger.LogError(sl, "Failed to deliver SMTP message: SSL error");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.AuthenticationError)
                    .Message("Failed to deliver SMTP message: SSL error")
                    .Build();
            }
            catch (InvalidOperationException iop)
            {
                // Catches InvalidOperationException types not handled by the catches above and
                // reports them as GeneralError.
                logger.LogError(iop, "Failed to deliver SMTP message: invalid operation");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.GeneralError)
                    .Message("Failed to deliver SMTP message: invalid operation")
                    .Build();
            }
            catch (NotSupportedException nse)
            {
                // Uses "00003", the same code as the validation errors in ConfigureAsync, and
                // passes the exception's own message through to the caller.
                logger.LogError(nse, "Unsupported configuration");
                throw new ApiExceptionBuilder()
                    .Code("00003")
                    .Metadata("errorCode", (int)SmtpSendError.Unsupported)
                    .Message(nse.Message ?? "Unsupported configuration")
                    .Build();
            }
            catch (OperationCanceledException)
            {
                // "throw;" preserves the original exception and stack. It also covers
                // TaskCanceledException, which derives from OperationCanceledException. The
                // finally block still runs with the same token, and if the disconnect fails there,
                // that failure is only logged.
                logger.LogTrace("Email operation cancelled");
                throw;
            }
            catch (ArgumentException ae)
            {
                // Catches argument errors raised during connect, authenticate or send, including
                // derived types such as ArgumentNullException. They are reported as a
                // configuration problem with code "00003".
                logger.LogError(ae, "Invalid configuration");
                throw new ApiExceptionBuilder()
                    .Code("00003")
                    .Metadata("errorCode", (int)SmtpSendError.InvalidConfiguration)
                    .Message("Invalid configuration")
                    .Build();
            }
            catch (IOException io)
            {
                // Covers stream failures on an established connection, reported as IoError.
                logger.LogError(io, "IO Error");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.IoError)
                    .Message("IO Error")
                    .Build();
            }
            catch (SocketException se)
            {
                // Socket failures, such as an unreachable host or a refused port, are reported as
                // ServiceNotConnected, the same value as MailKit's ServiceNotConnectedException.
                logger.LogError(se, "Mail Server Configuration Error: socket exception");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.ServiceNotConnected)
                    .Message("Mail Server Configuration Error: socket exception")
                    .Build();
            }
            catch (Exception ex)
            {
                // Catch-all. The original exception is only logged, and the API exception carries
                // a generic message and GeneralError.
                logger.LogError(ex, "An unexpected error occurred");
                throw new ApiExceptionBuilder()
                    .Code("00000")
                    .Metadata("errorCode", (int)SmtpSendError.GeneralError)
                    .Message("An unexpected error occurred.")
                    .Build();
            }
            finally
            {
                // The inner try stops a disconnect failure from escaping the finally block. An
                // escaping exception there would replace the API exception being thrown, or turn a
                // successful send into a failure.
                try
                {
                    logger.LogTrace("Disconnecting from mail service...");
                    // Passing true asks MailKit to send QUIT before closing the socket, rather
                    // than just dropping the connection.
                    await client.DisconnectAsync(true, cancellationToken);
                    logger.LogTrace("Disconnected from e-mail service");
                }
                catch (Exception ex)
                {
                    // Logged and swallowed, so the send's outcome stays whatever the try block or
                    // its catches decided.
                    logger.LogError(ex, "Failed to disconnect cleanly from mail service");
                }
            }
        }
    }
}
