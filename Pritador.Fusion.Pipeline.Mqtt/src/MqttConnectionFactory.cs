/*
 * Builds an MQTTnet client from MqttResourceOptions, connects it to the broker and turns
 * connection failures into API exceptions. ConnectAsync puts together the client options: a unique
 * client id, an optional TCP endpoint, TLS with optional client certificates, and optional
 * username and password. It then creates the client and awaits the connection. On failure the
 * client is disposed before anything is thrown. Cancellation propagates unchanged, and the other
 * failures become ApiExceptions with fixed codes.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using MQTTnet;
using Microsoft.Extensions.Logging;
using MQTTnet.Exceptions;

namespace Pritador.Fusion.Pipeline.Mqtt;

public class MqttConnectionFactory
{
    private ILogger<MqttConnectionFactory> _logger;
    private const string DefaultClientId = "MQTT";
    public MqttConnectionFactory(ILogger<MqttConnectionFactory> logger)
    {
        _logger = logger;
    }
    public async ValueTask<IMqttClient> ConnectAsync(MqttResourceOptions options, CancellationToken cancellationToken)
    {
        // A random suffix gives each connection its own id, since MQTT brokers drop an existing
        // connection that uses the same client id. The hash can be negative, so a null ClientId
        // can yield "MQTT--42".
        var random = Guid.NewGuid().GetHashCode();
        var clientId = $"{options.ClientId ?? DefaultClientId}-{random}";
        var builder = new MqttClientOptionsBuilder()
            .WithTimeout(TimeSpan.FromMilliseconds(options.Timeout))
            .WithClientId(clientId)
            .WithCleanSession(true);

        // When Host is blank, no TCP endpoint is added to the builder.
        if (!string.IsNullOrWhiteSpace(options.Host))
        {
            builder.WithTcpServer(options.Host, options.Port, AddressFamily.Unspecified);
        }

        if (IsTlsEnabled(options))
        {
            builder.WithTlsOptions(tls =>
            {
                tls.UseTls(true);
                // Tls is non-null here because IsTlsEnabled passed. An unrecognised key maps to
                // SslProtocols.None, which leaves the protocol choice to the operating system.
                tls.WithSslProtocols(MapTlsProtocol(options.Tls!));

                // Certificate handling applies only when the certificate, private key and server
                // certificate are all set. Otherwise the connection uses TLS with default
                // validation.
                if (options.Auth is null || !HasCertificates(options))
                {
                    return;
                }

                tls.WithAllowUntrustedCertificates(options.Auth.AllowUntrustedCertificates);
                tls.WithIgnoreCertificateChainErrors(options.Auth.IgnoreCertificateChainErrors);
                tls.WithIgnoreCertificateRevocationErrors(options.Auth.IgnoreCertificateRevocationErrors);
                var certificates = new MqttCertificateProvider(options.Auth);
                tls.WithClientCertificatesProvider(certificates);
                tls.WithTrustChain(certificates.GetTrustChain());
                tls.WithAllowRenegotiation(true);
            });
        }

        if (options.Auth is not null && HasCredentials(options))
        {
            // A user with a null password is sent an empty password.
            builder.WithCredentials(options.Auth.Username, options.Auth.Password ?? string.Empty);
        }

        var factory = new MqttClientFactory();
        var mqttOptions = builder.Build();
        var client = factory.CreateMqttClient();

        try
        {
            await client.ConnectAsync(mqttOptions, cancellationToken);
            return client;
        }
        catch (MqttCommunicationTimedOutException)
        {
            client.Dispose();
            throw new ApiExceptionBuilder().Code("00005").Message("The MQTT connection timed out").Build();
        }
        catch (MqttCommunicationException exception)
        {
            client.Dispose();
            var message = exception.Message;
            // When a TLS handshake fails inside an AuthenticationException, the Win32 error
            // message is used because it is more specific than the outer message.
            if (exception.InnerException is AuthenticationException {InnerException: Win32Exception win32Exception})
            {
                message = win32Exception.Message;
            }

            throw new ApiExceptionBuilder().Code("00002").Message("Failed to connect due to communication error: " + message).Build();
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            throw;
        }
        catch (Exception e)
        {
            client.Dispose();
            _logger.LogError(e, "Failed to connect to MQTT broker");
            throw new ApiExceptionBuilder().Code("00005").Message("Failed to connect:" + e.Message).Build();
        }
    }

    private static bool HasCredentials(MqttResourceOptions options) => options.Auth is not null && !string.IsNullOrWhiteSpace(options.Auth.Username);

    private static bool HasCertificates(MqttResourceOptions options) =>
        options.Auth is not null &&
        options.Auth.Certificate is not null &&
        options.Auth.PrivateKey is not null &&
        options.Auth.ServerCertificate is not null;

    /// <summary>
    /// The "none" check is case-sensitive.
    /// </summary>
    private static bool IsTlsEnabled(MqttResourceOptions options) => !string.IsNullOrWhiteSpace(options.Tls) && options.Tls != "none";

    /// <summary>
    /// Keys must be lowercase, for example "tls12".
    /// </summary>
    private static SslProtocols MapTlsProtocol(string key) => key switch
    {
        "tls10" => SslProtocols.Tls,
        "tls11" => SslProtocols.Tls11,
        "tls12" => SslProtocols.Tls12,
        "tls13" => SslProtocols.Tls13,
        _ => SslProtocols.None
    };
}
