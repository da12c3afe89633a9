using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Traits;

namespace Pritador.Fusion.Pipeline.Standard.WebService;

/// <summary>
/// Implementation of the connection resource for REST API endpoints.
///
/// This class provides HTTP client functionality.
/// </summary>
public class HttpClientResource(HttpClient client) : 
    IResource,
    IHttpClient,
    IConnectable
{
    /// <summary>
    /// Owned by this resource; Dispose releases it, so the same instance must not be shared with
    /// another owner.
    /// </summary>
    private readonly HttpClient _client = client;

    /// <summary>
    /// Set up _this_ resource and register and expose the traits this resource uses and implements.
    /// </summary>
    public Task InitializeAsync(IResourceContext context)
    {
        // Registers the traits this class implements so the context can expose it as a connectable
        // HTTP client.
        context.RegisterTrait<IConnectable>();
        context.RegisterTrait<IHttpClient>();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Configure this resource using the encapsulated configuration.
    /// </summary>
    public async Task ConfigureAsync(IResourceContext context)
    {
        // Reads options from the resource's stored configuration; ConfigureAsync on the client
        // decides how a missing section is handled.
        var configuration = context.Resource.Configuration.GetConfiguration<HttpServiceResourceOptions>();

        await _client.ConfigureAsync(configuration);
    }

    /// <summary>
    /// Implements <cref>IHttpClient</cref>.
    /// </summary>
    [Licensable]
    public async Task<HttpClient.Response> SendRequestAsync(HttpClient.Request request, CancellationToken cancellationToken)
    {
        return await _client.SendRequestAsync(request, cancellationToken);
    }

    /// <summary>
    /// Test the HTTP service connection.
    ///
    /// Implements <cref>IConnectable</cref>.
    /// </summary>
    [Licensable]
    public async Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string> configuration, CancellationToken cancellationToken)
    {
        var options = configuration.GetConfiguration<HttpServiceResourceOptions>();

        // A configuration that does not bind to the options type is reported as a failed test with
        // an error instead of an exception.
        if (options == null)
        {
            return new TestConnectionResult
            {
                Success = false,
                Errors = [
                    new ApiError("00003", "Missing one or more required connection options")
                ]
            };            
        }

        // The test uses the options passed in, not the ones applied in ConfigureAsync, so unsaved
        // settings can be checked.
        return await _client.TestConnectionAsync(options, cancellationToken);
    }
    
    public void Dispose()
    {
        _client.Dispose();
    }

    /// <summary>
    /// Disposal is synchronous, so the async form just wraps Dispose and completes at once.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();

        return ValueTask.CompletedTask;
    }
}
