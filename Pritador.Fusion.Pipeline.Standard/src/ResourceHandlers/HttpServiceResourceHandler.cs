/*
 * Handles commands against an HTTP service resource: sending an HTTP request through the
 * resource's HTTP client trait, and testing a connection through its connectable trait. The
 * constructor maps the command names "sendRequest" and "testConnection" to the two handlers. For a
 * test, the connection options are flattened into a string dictionary with colon-separated keys
 * before being passed to the connectable trait. Failures are then turned into ApiExceptions that
 * carry the resource.
 */
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Traits;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using Jsonata.Net.Native;
using Pritador.Fusion.Pipeline.Standard.WebService;
using System.Text;

/*
 * HTTP Service - test connection
 */
namespace Pritador.Fusion.Pipeline.Standard.ResourceHandlers;

public class HttpServiceResourceHandler : BaseResourceHandler
{
    private ILogger Log { get; } 

    public HttpServiceResourceHandler(ILogger<HttpServiceResourceHandler> log)
    {
        Log = log;
        // The request and response types are fully qualified because the WebService namespace
        // holds a type with this class's own name.
        RegisterCommand<WebService.HttpServiceResourceHandler.SendRequest, WebService.HttpServiceResourceHandler.SendResponse>("sendRequest", SendRequestAsync);
        RegisterCommand<WebService.HttpServiceResourceHandler.TestConnectionRequest, WebService.HttpServiceResourceHandler.TestConnectionResponse>("testConnection", TestConnectionAsync);
    }

    /// <summary>
    /// Flattens nested options into string pairs. Nested fields get a section prefix such as
    /// Proxy:Host, and list items get their index, so AllowedProtocols ["a","b"] becomes
    /// Security:AllowedProtocols:0 = a and Security:AllowedProtocols:1 = b. Null sections and null
    /// strings are left out. Booleans and numbers of a present section are written with ToString.
    /// </summary>
    private static IDictionary<string, string> CreateTestConnectionParameters(WebService.HttpServiceResourceOptions connection)
    {
        Dictionary<string, string> parameters = new Dictionary<string, string>
        {
            { "ConnectTimeout", connection.ConnectTimeout.ToString() },
            { "ResponseTimeout", connection.ResponseTimeout.ToString() },
            { "UseCookies", connection.UseCookies.ToString() }
        };

        if (connection.BaseUri != null)
        {
            parameters.Add("BaseUri", connection.BaseUri);
        }

        if (connection.Headers != null)
        {
            foreach (KeyValuePair<string, string> header in connection.Headers)
            {
                // The Headers: prefix keeps header names from colliding with the fixed keys. Add
                // throws if the same key turns up twice.
                parameters.Add($"Headers:{header.Key}", header.Value);
            }
        }

        if (connection.Authentication != null)
        {
            WebService.HttpServiceResourceOptions.AuthenticationOptions auth = connection.Authentication;

            if (auth.Kind != null)
            {
                parameters.Add("Authentication:Kind", auth.Kind);
            }

            if (auth.Credential != null)
            {
                parameters.Add("Authentication:Credential", auth.Credential);
            }

            if (auth.Token != null)
            {
                parameters.Add("Authentication:Token", auth.Token);
            }
        }

        if (connection.Proxy != null)
        {
            WebService.HttpServiceResourceOptions.ProxyOptions proxy = connection.Proxy;

            parameters.Add("Proxy:Enabled", proxy.Enabled.ToString());

            if (proxy.Host != null)
            {
                parameters.Add("Proxy:Host", proxy.Host);
            }

            parameters.Add("Proxy:Port", proxy.Port.ToString());

            if (proxy.Token != null)
            {
                parameters.Add("Proxy:Token", proxy.Token);
            }

            if (proxy.Credential != null)
            {
                parameters.Add("Proxy:Credential", proxy.Credential);
            }
        }

        if (connection.Security != null)
        {
            WebService.HttpServiceResourceOptions.SecurityOptions security = connection.Security;

            parameters.Add("Security:IgnoreCertificateErrors", security.IgnoreCertificateErrors.ToString());

            if (security.AllowedProtocols != null)
            {
                for (int i = 0; i < security.AllowedProtocols.Count; i++)
                {
                    parameters.Add($"Security:AllowedProtocols:{i}", security.AllowedProtocols[i]);
                }
            }
        }

        return parameters;
    }

    private async Task<WebService.HttpServiceResourceHandler.TestConnectionResponse> TestConnectionAsync(IResourceCommandContext context, WebService.HttpServiceResourceHandler.TestConnectionRequest request, CancellationToken cancellationToken)
    {
        // A missing connection configuration throws code 00003 before any trait is looked up.
        IDictionary<string, string> testParameters = CreateTestConnectionParameters(request.ConnectionOptions ?? throw ApiExceptionFactory.CreateNew(b => b.Code("00003").Message("Connection configuration is not set.")));

        IConnectable connectable = context.GetResourceTrait<IConnectable>();

        try
        {
            TestConnectionResult result = await connectable.TestConnectionAsync(testParameters, cancellationToken);
            
            return new WebService.HttpServiceResourceHandler.TestConnectionResponse { Success = result.Success };
        }
        catch (ApiException apiException)
        {
            // An ApiException from the trait is rethrown as a new one built from it, with this
            // resource attached.
            throw ApiExceptionFactory.CreateNew(b => b.WithException(apiException).Resource(context.Resource));
        }
        catch (Exception exception)
        {
            // Any other exception is logged with the resource name and id, and the caller receives
            // only a generic code 00000 message.
            Log.LogError(exception, "Connection test failed with unexpected error, resource '{resourceName}' ({resourceId})", context.Resource.Name, context.Resource.Id);

            throw ApiExceptionFactory.CreateNew(x => x.Code("00000").Resource(context.Resource).Message("An internal error occurred testing the HTTP connection"));
        }
    }

    private async Task<WebService.HttpServiceResourceHandler.SendResponse> SendRequestAsync(IResourceCommandContext context, WebService.HttpServiceResourceHandler.SendRequest request, CancellationToken cancellationToken)
    {
        if (request.HttpRequest == null)
        {
            throw ApiExceptionFactory.CreateNew(builder => builder.Code("00003").Message("Invalid resource command"));
        }

        IHttpClient client = context.GetResourceTrait<IHttpClient>();

        // copy request.Content string to request.HttpRequest.Content byte[]
        byte[]? requestContentBytes = request.Content != null ? Encoding.UTF8.GetBytes(request.Content) : null;

        // This overwrites whatever Content the HttpRequest already held, and a null string clears
        // it to null. The incoming request object itself is changed.
        request.HttpRequest.Content = requestContentBytes;

        // The response from the HTTP client trait is passed back unchanged inside the
        // SendResponse.
        WebService.HttpClient.Response response = await client.SendRequestAsync(request.HttpRequest, cancellationToken);

        return new WebService.HttpServiceResourceHandler.SendResponse { HttpResponse = response };
    }
}
