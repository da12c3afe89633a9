/*
 * Base client for a JSON HTTP API protected by client-credentials tokens. Every verb helper first
 * gets or reuses a bearer token through AuthenticateAsync. It then sends the request, with a JSON
 * body where there is one, and passes the response to HandleResponseAsync. That method
 * deserializes a success body into the response type and turns any failure into an ApiException:
 * rebuilt from the server's error body when that body parses with a code, otherwise Unauthorized
 * or Unknown. The token lives in a field and is set as the default Authorization header shared by
 * all later requests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Pritador.Fusion.Infrastructure;

public class ApiHttpClient : IDisposable
{
    private readonly HttpClient           _http;
    private readonly ApiHttpClientOptions _options;

    /// <summary>
    /// Null until the first token is parsed, and replaced each time AuthenticateAsync fetches a new
    /// one.
    /// </summary>
    private ApiToken? _token;

    /// <summary>
    /// Options start with the default JSON settings, so a callback that leaves JsonOptions alone
    /// still works. The callback runs before the HttpClient is created, so the base address it sets
    /// is applied below.
    /// </summary>
    public ApiHttpClient(Action<ApiHttpClientOptions>? optionsFn)
    {
        _options = new ApiHttpClientOptions
        {
            JsonOptions = JsonSerializerOptions.Default,
        };

        optionsFn?.Invoke(_options);

        _http = new HttpClient();
        // Every request, including the token request, times out after five seconds.
        _http.Timeout = TimeSpan.FromMilliseconds(5000);

        // The relative paths used here, such as connect/token, need a base address to resolve
        // against.
        if (!string.IsNullOrWhiteSpace(
            value: _options.BaseAddress))
        {
            _http.BaseAddress = new Uri(
                uriString: _options.BaseAddress);
        }
    }

    /// <summary>
    /// Returns immediately while the stored token has not expired. Otherwise it posts the client id
    /// and secret as a form to connect/token. A failure status throws ApiException from
    /// HandleResponseAsync before the body is read again as a string and parsed.
    /// </summary>
    public async Task AuthenticateAsync(CancellationToken cancellationToken = default)
    {
        if (_token is { IsExpired: false } ) return;

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"]     = _options.ClientId!,
            ["client_secret"] = _options.ClientSecret!,
            ["grant_type"]    = "client_credentials",
            ["response_type"] = "token"
        });

        var response = await _http.PostAsync("connect/token", form, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        await HandleResponseAsync<object>(response);

        var content = await response.Content.ReadAsStringAsync(cancellationToken);

        var token = ApiToken.Parse(content);

        // A response without access_token keeps the previous token and header unchanged. Because
        // that token is null or expired, the next call requests a new one.
        if (token != null)
        {
            _token = token;

            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                scheme: "Bearer", 
                parameter: _token.AccessToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    #region invoke

    /// <summary>
    /// Builds the PATCH request by hand around the serialized content and sends it with SendAsync.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected Task<TResponse?> PatchAsync<TRequest, TResponse>(string uri, TRequest value, CancellationToken cancellationToken = default)
    {
        return InvokeAsync<TRequest, TResponse>(value, content =>
        {
            var httpRequestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), uri);
            httpRequestMessage.Content = content;
            return _http.SendAsync(httpRequestMessage, cancellationToken);
        }, cancellationToken);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected Task<TResponse?> DeleteAsync<TResponse>(string uri, CancellationToken cancellationToken = default)
    {
        return InvokeAsync<TResponse>(() => _http.DeleteAsync(uri, cancellationToken), cancellationToken);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected Task<TResponse?> GetAsync<TResponse>(string uri, CancellationToken cancellationToken = default)
    {
        return InvokeAsync<TResponse>(() => _http.GetAsync(uri, cancellationToken), cancellationToken);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected Task<TResponse?> PutAsync<TRequest, TResponse>(string uri, TRequest value, CancellationToken cancellationToken = default)
    {
        return InvokeAsync<TRequest, TResponse>(value, content => _http.PutAsync(uri, content, cancellationToken), cancellationToken);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected Task<TResponse?> PostAsync<TRequest, TResponse>(string uri, TRequest value, CancellationToken cancellationToken = default)
    {
        return InvokeAsync<TRequest, TResponse>(value, content => _http.PostAsync(uri, content, cancellationToken), cancellationToken);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected Task<TResponse?> PostAsync<TResponse>(string uri, CancellationToken cancellationToken = default)
    {
        // Posts without a body, so only the JSON response is handled.
        return InvokeAsync<TResponse>(() => _http.PostAsync(uri, null, cancellationToken), cancellationToken);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private async Task<TResponse?> InvokeAsync<TResponse>(Func<Task<HttpResponseMessage>> fn, CancellationToken cancellationToken = default)
    {
        await this.AuthenticateAsync(cancellationToken);

        var response = await fn();

        return await this.HandleResponseAsync<TResponse>(response);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private async Task<TResponse?> InvokeAsync<TRequest, TResponse>(TRequest request, Func<HttpContent, Task<HttpResponseMessage>> fn, CancellationToken cancellationToken = default)
    {
        await this.AuthenticateAsync(cancellationToken);

        // Serialized with the client's JSON options and an application/json content type.
        var content = Json(request);

        var response = await fn(content);

        return await this.HandleResponseAsync<TResponse>(response);
    }

    private async Task<T?> HandleResponseAsync<T>(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            var successStream = await response.Content.ReadAsStreamAsync();
            return ParseJson<T>(successStream);
        }
        else
        {
            var failureStream = await response.Content.ReadAsStreamAsync();
            // Length separates an empty error body from one that may carry a serialized ApiException.
            if (failureStream.Length > 0)
            {
                ApiException? result = null;
                // A body that is not valid JSON is swallowed here and falls through to the
                // status-based exceptions below.
                try
                {
                    result = ParseJson<ApiException>(failureStream);
                }
                catch (JsonException)
                {
                }

                // Only a parsed body with a non-null code is rethrown. Its code, message and
                // errors are carried over, but its metadata and inner exception are not.
                if (result?.Code != null)
                {
                    // An error body without an error list falls back to an empty array.
                    var errors = result.Errors ?? Array.Empty<ApiError>();

                    throw ApiExceptionFactory.CreateNew(x => x
                        .Code(result.Code)
                        .Message(result.Message)
                        .Errors(errors));
                }
            }

            // A 401 without a readable error body gets its own code; other such failures
            // become Unknown with the status code kept in metadata.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw ApiExceptionFactory.CreateNew(x => x
                    .Code(ApiErrorCodes.Unauthorized)
                    .Message("Unauthorized"));

            // Example: a 503 with an empty body ends up as code 00000 with metadata statusCode set
            // to ServiceUnavailable.
            throw ApiExceptionFactory.CreateNew(x => x
                .Code(ApiErrorCodes.Unknown)
                .Message($"An unrecognized or unexpected error occurred")
                .Metadata("statusCode", response.StatusCode));
        }
    }

    #endregion

    /// <summary>
    /// The same JsonOptions govern request bodies, success responses and error bodies, so naming
    /// rules set there apply to all three.
    /// </summary>
    private JsonContent Json<T>(T value)
        => JsonContent.Create(value, new MediaTypeHeaderValue("application/json"), _options.JsonOptions);

    private T? ParseJson<T>(Stream stream)
        => JsonSerializer.Deserialize<T>(stream, _options.JsonOptions);

    /// <summary>
    /// Disposes the owned HttpClient, after which no request can be sent through this instance.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
    }
}
