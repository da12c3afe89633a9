/*
 * Serves the "testConnection" command for MQTT resources. The constructor registers
 * TestConnectionAsync under that name, and that method flattens the request options into a string
 * dictionary. It then passes the dictionary to the resource's IConnectable trait and reduces the
 * outcome to a success flag plus one comma-joined error string.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.Mqtt.Traits;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace Pritador.Fusion.Pipeline.Mqtt.ResourceHandlers;

public class MqttResourceHandler : BaseResourceHandler
{
    private ILogger<MqttResourceHandler> Log { get; }

    public MqttResourceHandler(ILogger<MqttResourceHandler> log)
    {
        Log = log;
        // The command name and the request and response types are bound here, so a caller must
        // send exactly "testConnection".
        RegisterCommand<MqttTestConnection.Request, MqttTestConnection.Response>("testConnection", TestConnectionAsync);
    }

    private async Task<MqttTestConnection.Response> TestConnectionAsync(IResourceCommandContext context, MqttTestConnection.Request request, CancellationToken cancellationToken)
    {
        // The trait is resolved before the options check, so a failed lookup surfaces even when
        // the options are null.
        var trait = context.GetResourceTrait<IConnectable>();

        // Null options give a failure response without calling the trait.
        if (request.Options == null)
        {
            return new MqttTestConnection.Response
            {
                Success = false,
                Error = "Configuration is empty"
            };
        }

        // Every value is flattened to a string and nulls become empty strings (false for the auth
        // flags, which the trait's binder can't read from an empty string), so the connectable
        // trait never sees a null entry. Nested auth settings use "auth:" prefixed keys.
        var configuration = new Dictionary<string, string>
        {
            { "host", request.Options.Host ?? string.Empty },
            { "port", request.Options.Port.ToString() },
            { "timeout", request.Options.Timeout.ToString() },
            { "clientId", request.Options.ClientId ?? string.Empty },
            { "tls", request.Options.Tls ?? string.Empty },
            { "auth:username", request.Options.Auth?.Username ?? string.Empty },
            { "auth:password", request.Options.Auth?.Password ?? string.Empty },
            { "auth:allowUntrustedCertificates", (request.Options.Auth?.AllowUntrustedCertificates ?? false).ToString() },
            { "auth:ignoreCertificateChainErrors", (request.Options.Auth?.IgnoreCertificateChainErrors ?? false).ToString() },
            { "auth:ignoreCertificateRevocationErrors", (request.Options.Auth?.IgnoreCertificateRevocationErrors ?? false).ToString() },
        };
        // The trait receives only this dictionary and none of the typed request object.
        var result = await trait.TestConnectionAsync(configuration, cancellationToken);

        // Null Errors become an empty string, and a list like ["timeout","refused"] becomes
        // "timeout,refused"; Success comes straight from the trait.
        return new MqttTestConnection.Response
        {
            Success = result.Success,
            Error = result.Errors != null ? string.Join(",", result.Errors) : string.Empty
        };
    }
}
