using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Pipeline.Standard.WebService;

/// <summary>
/// The trait of a resource that sends HTTP requests to its configured service.
/// </summary>
public interface IHttpClient : IResourceTrait
{
    Task<HttpClient.Response> SendRequestAsync(HttpClient.Request request, CancellationToken cancellationToken);
}
