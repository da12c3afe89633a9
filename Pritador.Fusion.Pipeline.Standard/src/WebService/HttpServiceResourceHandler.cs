/*
 * Message shapes for the HTTP service resource. SendRequest and SendResponse wrap the HTTP
 * client's request and response types and are Orleans-serializable with fixed field ids. The
 * test-connection request and response carry only JSON property names, so they are shaped for
 * System.Text.Json alone.
 */
using System.Net.Http;
using Pritador.Fusion.Infrastructure.Grains;
using Orleans;

#nullable disable

namespace Pritador.Fusion.Pipeline.Standard.WebService;

public class HttpServiceResourceHandler
{
    [GenerateSerializer]
    public class SendRequest
    {                
        [Id(0)]
        public string Content { get; set; }

        [Id(1)]
        public HttpClient.Request HttpRequest { get; set; }
    }

    [GenerateSerializer]
    public class SendResponse
    {
        [Id(0)]
        [System.Text.Json.Serialization.JsonPropertyName("httpResponse")]
        public HttpClient.Response HttpResponse { get; set; }
    }

    public class TestConnectionRequest
    {
        /// <summary>
        /// The nested option classes carry no JSON name attributes, so their property names follow
        /// the serializer's settings.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("connectionOptions")]
        public HttpServiceResourceOptions ConnectionOptions { get; set; }
    }

    public class TestConnectionResponse 
    {
        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Optional error message.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; }
    }
}
