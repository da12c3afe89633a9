/*
 * Sends HTTP requests described by serializable Request objects through a System.Net.Http client
 * built from HttpServiceResourceOptions, and turns each reply into a Response. ConfigureAsync must
 * run first: it builds and stores the long-lived client that SendRequestAsync uses.
 * TestConnectionAsync instead builds a temporary client from the options it is given and sends an
 * OPTIONS request, reading only headers. Both public paths go through one static send method,
 * which maps method, URI, headers and body onto an HttpRequestMessage, turns transport failures
 * into ApiException codes with hints, and chooses to read the body as bytes or text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Traits;
using Microsoft.Extensions.Logging;
using Orleans;
using HttpMethod = System.Net.Http.HttpMethod;

namespace Pritador.Fusion.Pipeline.Standard.WebService;

/// <summary>
/// Shares its name with System.Net.Http.HttpClient, so the framework type is always written fully
/// qualified in this class.
/// </summary>
public class HttpClient : IDisposable
{
    /// <summary>
    /// Case-insensitive, so "POST", "Post" and "post" all resolve to HttpMethod.Post. Methods not
    /// listed here, such as TRACE or CONNECT, are rejected with code 00003.
    /// </summary>
    private static readonly Dictionary<string, HttpMethod> HttpMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        { "get", HttpMethod.Get },
        { "post", HttpMethod.Post },
        { "put", HttpMethod.Put },
        { "delete", HttpMethod.Delete },
        { "options", HttpMethod.Options },
        { "patch", HttpMethod.Patch },
        { "head", HttpMethod.Head }
    };
        
    private ILogger<HttpClient> _logger;
    /// <summary>
    /// Used when the response carries no Content-Type header; it is not in the text list of
    /// DetermineContentEncoding, so such bodies are read as bytes.
    /// </summary>
    private const string DefaultContentType = "application/octet-stream";

    public HttpClient(ILogger<HttpClient> logger)
    {
        _logger = logger;
    }
        
    /// <summary>
    /// Set only by ConfigureAsync and disposed by it or by Dispose; SendRequestAsync refuses to run
    /// while it is null.
    /// </summary>
    private System.Net.Http.HttpClient Http { get; set; }
    private HttpServiceResourceOptions Options { get; set; }

    public Task ConfigureAsync(HttpServiceResourceOptions options)
    {
        // Releases the previous client and its handler before a new one replaces it, so
        // reconfiguring does not leave connections open.
        Http?.Dispose();
        Options = options;

        if (Options == null) return Task.CompletedTask;

        Http = CreateHttpClient(options)
               ?? throw new ArgumentException("Failed to create HTTP client");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses ResponseContentRead, so the whole body is buffered before the call returns.
    /// ApiExceptions pass through unchanged so their codes and hints reach the caller; anything
    /// else is logged and replaced by a generic ApiException.
    /// </summary>
    public async Task<Response> SendRequestAsync(Request request, CancellationToken cancellationToken)
    {
        if (Http == null)
        {
            throw ApiExceptionFactory.CreateNew(builder => builder.Code("00000").Message("The resource is not configured."));
        }
            
        try
        {
            return await SendRequestAsync(Http, request, _logger, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch(ApiException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Unexpected exception while executing http resource send request");
            throw ApiExceptionFactory.CreateNew(builder => builder.Code("00000").Message("Encountered an unexpected error while executing http resource send request."));
        }
    }

    /// <summary>
    /// Success means only that some HTTP response arrived: SendAsync does not throw on error status
    /// codes, so a 404 or 500 reply still yields Success = true. Failures surface as ApiExceptions,
    /// never as a false result.
    /// </summary>
    public async Task<TestConnectionResult> TestConnectionAsync(HttpServiceResourceOptions connectionOptions, CancellationToken cancellationToken)
    {
        try
        {
            var options = connectionOptions ?? throw ApiExceptionFactory.CreateNew(builder => builder.Code("00000").Message("Test resource options are not set"));

            // A throwaway client is built so that testing does not disturb the configured Http
            // client; both it and the linked token source are disposed when the block ends.
            using (var client = CreateHttpClient(options))
            using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // OPTIONS is not in the body set of IsBodyRequired, so no content is attached.
                // With a null BaseUri, new Uri("") throws a UriFormatException, which the general
                // catch below wraps.
                var request = new Request
                {
                    Method = HttpMethod.Options.Method,
                    Uri = new Uri(options.BaseUri ?? string.Empty).ToString()
                };
                    
                // 0 waits indefinitely.
                if (options.ConnectTimeout > 0)
                {
                    // CancelAfter takes milliseconds here, for example 5000 cancels after five
                    // seconds. The resulting OperationCanceledException is mapped to code 00005 in
                    // the static send method.
                    cancellationTokenSource.CancelAfter(options.ConnectTimeout);
                }
                    
                // ResponseHeadersRead lets the call finish as soon as headers arrive, so a slow or
                // large body does not count against the connect timeout.
                await SendRequestAsync(client, request, _logger, HttpCompletionOption.ResponseHeadersRead,
                    cancellationTokenSource.Token);
                    
                return new TestConnectionResult { Success = true };
            }
        }
        catch(ApiException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Unexpected exception while testing http resource connection");
            throw ApiExceptionFactory.CreateNew(builder => builder.Code("00000").Message("Encountered an unexpected error while testing http resource."));
        }
    }

    /// <summary>
    /// Static and given its client explicitly so that both the configured client and the temporary
    /// test client can share it.
    /// </summary>
    private static async Task<Response> SendRequestAsync(System.Net.Http.HttpClient httpClient, Request request,
        ILogger logger, HttpCompletionOption completionOption, CancellationToken cancellationToken)
    {
        if (httpClient == null)
        {
            throw ApiExceptionFactory.CreateNew(builder => builder.Code("00000").Message("The resource is not configured."));
        }
            
        // Disposed in the finally block on every path, including the early throws for a bad method
        // or URI.
        var message = new HttpRequestMessage();

        try
        {
            if (!TryGetHttpMethod(request.Method, out var method))
            {
                throw ApiExceptionFactory.CreateNew(builder => builder.Code("00003").Message($"Unknown or unsupported HTTP method"));
            }

            message.Method = method;

            if (request.QueryParams != null)
            {
                // There is additional validations and encoding on our end, so we want to explicitly format the URI
                message.RequestUri = BuildUri(request.Uri, request.QueryParams);
            }
            else
            {
                // The single-string Uri constructor throws on a null or malformed value; any such
                // failure is reported as code 00003.
                try
                {
                    message.RequestUri = new Uri(request.Uri);
                }
                catch 
                {
                    throw ApiExceptionFactory.CreateNew(builder => builder.Code("00003").Message($"Error processing requested url"));
                }                
            }

            if (request.Headers != null)
            {
                foreach (var header in request.Headers)
                {
                    // Content headers such as Content-Type are rejected on request headers and
                    // only logged; the request is still sent without them.
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        logger.LogWarning("Unable to add the header '{header}'", header.Key);
                    }
                }
            }

            // The method name is lowercased first because IsBodyRequired compares against
            // lowercase literals. For example "PATCH" becomes "patch" and gets a body, while "GET"
            // sends none even if Content is set.
            if (IsBodyRequired(method.Method.ToLowerInvariant()))
            {
                // Raw Content takes precedence; FormContent is only used when Content is null. If
                // both are null, no body is sent.
                if (request.Content != null)
                {
                    var contentType = GetHttpContentType(request.ContentType);

                    message.Content = new ByteArrayContent(request.Content)
                        { Headers = { ContentType = contentType } };
                }
                else if (request.FormContent != null)
                {
                    // FormUrlEncodedContent sets its own application/x-www-form-urlencoded type,
                    // so request.ContentType is ignored here. Blank keys are dropped and null
                    // values become empty strings.
                    message.Content = new FormUrlEncodedContent(
                        request.FormContent
                            .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                            .Select(x => new KeyValuePair<string, string>(x.Key, x.Value ?? string.Empty)));
                }
            }

            HttpResponseMessage response;
                
            try
            {
                // The first matching catch wins, so the TLS-authentication filter must stay above
                // the general HttpRequestException handler.
                response = await httpClient.SendAsync(message, completionOption, cancellationToken);
            }
            catch(NotSupportedException ex)
            {
                throw ApiExceptionFactory.CreateNew(builder => builder.Code("00003").Message(ex.Message).Hint("Ensure the base URL begins with 'http://' or 'https://' to specify the protocol."));
            }
            catch(UriFormatException ex)
            {
                throw ApiExceptionFactory.CreateNew(builder => builder.Code("00003").Message(ex.Message));
            }
            catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException)
            {
                logger.LogError(ex, "Failed to secure SSL/TLS connection");
                    
                throw ApiExceptionFactory.CreateNew(builder => builder
                    .Code("00000")
                    .Message("The remote certificate is invalid or identified as insecure.")
                    .Hint("The remote certificate might be invalid or identified as insecure.")
                    .Hint("Ensure the correct protocol is specified in the base URL 'http://' or 'https://'.")
                    .Hint(@"If the target server is a valid https server, ensure the certificate is added to the valid certificate list, 
                            or enable ignore certificate validation errors.")
                );
            }
            catch (HttpRequestException ex)
            {
                logger.LogError(ex, "Error sending HTTP request");

                // Connection errors get extra hints about server reachability. Every other
                // HttpRequestError gets only the protocol hint, with its GetErrorMessage text
                // appended after the framework message.
                if (ex.HttpRequestError == HttpRequestError.ConnectionError)
                {
                    throw ApiExceptionFactory.CreateNew(
                        x =>
                        {
                            x.Code("00000")
                                .Message(ex.Message + " " + GetErrorMessage(ex.HttpRequestError) + ".")
                                .Hint("Verify the base URL is correct and resolves to a server.")
                                .Hint("Verify the http server is online.")
                                .Hint("Verify the base URL is using the correct protocol (http:// or https://) and port number if applicable.");
                        });
                }

                throw ApiExceptionFactory.CreateNew(
                    x =>
                    {
                        x.Code("00000")
                            .Message(ex.Message + " " + GetErrorMessage(ex.HttpRequestError) + ".")
                            .Hint("Verify the base URL is using the correct protocol (http:// or https://) and port number if applicable.");
                    });
            }
            catch (OperationCanceledException)
            {
                throw ApiExceptionFactory.CreateNew(builder =>
                    builder
                        .Code("00005").Message("Failed to connect within the specified time")
                        .Hint("Increasing the response and connect timeout may be necessary."));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to test connection");

                throw ApiExceptionFactory.CreateNew(builder => builder.Code("00000").Message(ex.Message));
            }

            try
            {
                // Headers-only responses leave Content, ContentText, ContentType and
                // ContentEncoding unset, because the body was never read.
                if (completionOption == HttpCompletionOption.ResponseHeadersRead)
                {
                    return new Response
                    {
                        StatusCode = (int)response.StatusCode,
                        Headers = response.Headers.Select(x => new Header {Key = x.Key, Value = string.Join(",", x.Value)}).ToArray()
                    };
                }

                byte[] content = null;
                string contentText = null;
                
                // MediaType drops parameters, for example "application/json; charset=utf-8"
                // becomes "application/json", which DetermineContentEncoding can then match
                // exactly.
                var responseContentType = response.Content.Headers.ContentType?.MediaType ?? DefaultContentType;
                // An encoding set on the request overrides detection from the response type.
                var contentEncoding = DetermineContentEncoding(request.ContentEncoding, responseContentType);

                switch (contentEncoding)
                {
                    case HttpRequestOperator.HttpContentEncoding.Binary:
                        content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                        break;
                    case HttpRequestOperator.HttpContentEncoding.Text:
                        // ReadAsStringAsync decodes using the charset from the response headers
                        // when one is present.
                        contentText = await response.Content.ReadAsStringAsync(cancellationToken);
                        break;
                    default:
                        throw ApiExceptionFactory.CreateNew(builder => builder.Code("00003").Message($"Unknown or unsupported HTTP content encoding <${responseContentType}>"));
                }

                return new Response
                {
                    StatusCode = (int)response.StatusCode,
                    Content = content,
                    ContentText = contentText,
                    ContentType = responseContentType,
                    ContentEncoding = contentEncoding,
                    Headers = response.Headers.Select(x => new Header {Key = x.Key, Value = string.Join(",", x.Value)}).ToArray()
                };
            }
            catch (Exception e)
            {
                // Every failure while reading the body, including the unsupported-encoding throw
                // above, ends here and is rethrown as code 00003 with the response reason phrase.
                logger.LogError(e, $"Unknown or unsupported HTTP content encoding <${response.ReasonPhrase}>");
                    
                throw ApiExceptionFactory.CreateNew(builder => builder.Code("00003").Message(
                    $"Unknown or unsupported HTTP content encoding <${response.ReasonPhrase}>"));
            }
        }
        finally
        {
            message?.Dispose();
        }
    }

    /// <summary>
    /// Expects a lowercase name. Anything not listed counts as carrying a body, so "post", "put",
    /// "patch" and "delete" all get content.
    /// </summary>
    private static bool IsBodyRequired(string type) =>
        type != "get" &&
        type != "connect" &&
        type != "head" &&
        type != "options" &&
        type != "trace";

    /// <summary>
    /// Null is handled up front because Dictionary.TryGetValue throws ArgumentNullException for a
    /// null key.
    /// </summary>
    public static bool TryGetHttpMethod(string type, out HttpMethod method)
    {
        if (type == null)
        {
            method = null;

            return false;
        }

        return HttpMethods.TryGetValue(type, out method);
    }

    /// <summary>
    /// A full media type is used as given; otherwise shorthand names are mapped. For example
    /// "text/csv" parses directly, "json" becomes application/json, and null or any unknown word
    /// falls back to text/plain.
    /// </summary>
    private static MediaTypeHeaderValue GetHttpContentType(string type)
    {
        if (MediaTypeHeaderValue.TryParse(type, out var result)) return result;

        return type switch
        {
            "form" => MediaTypeHeaderValue.Parse("application/x-www-form-urlencoded"),
            "json" => MediaTypeHeaderValue.Parse(@"application/json"),
            "xml" => MediaTypeHeaderValue.Parse(@"application/xml"),
            _ => MediaTypeHeaderValue.Parse(@"text/plain")
        };
    }
        
    /// <summary>
    /// Blank keys are skipped and null values become empty. Setting Query on the UriBuilder
    /// replaces any query string already present in root.
    /// </summary>
    private static Uri BuildUri(string root, IDictionary<string, string> query)
    {
        var queryString = query
            .Where(x => !string.IsNullOrWhiteSpace(x.Key))
            .Select(x => new KeyValuePair<string, string>(x.Key, x.Value ?? string.Empty))
            .ToQueryString();
            
        return new UriBuilder(root) { Query = queryString }.Uri;
    }

    /// <summary>
    /// Supplies a readable sentence for each HttpRequestError; it is appended to the exception
    /// message in the transport-error handlers.
    /// </summary>
    private static string GetErrorMessage(HttpRequestError error) => error switch
    {
        HttpRequestError.Unknown => "A generic or unknown error occurred",
        HttpRequestError.NameResolutionError => "The DNS name resolution failed",
        HttpRequestError.ConnectionError => "A transport-level failure occurred while connecting to the remote endpoint",
        HttpRequestError.SecureConnectionError => "An error occurred during the TLS handshake",
        HttpRequestError.HttpProtocolError => "An HTTP/2 or HTTP/3 protocol error occurred",
        HttpRequestError.ExtendedConnectNotSupported => "Extended CONNECT for WebSockets over HTTP/2 is not supported by the peer",
        HttpRequestError.VersionNegotiationError => "Cannot negotiate the HTTP version requested",
        HttpRequestError.UserAuthenticationError => "The authentication failed",
        HttpRequestError.ProxyTunnelError => "An error occurred while establishing a connection to the proxy tunnel",
        HttpRequestError.InvalidResponse => "An invalid or malformed response has been received",
        HttpRequestError.ResponseEnded => "The response ended prematurely",
        HttpRequestError.ConfigurationLimitExceeded => "The response exceeded a pre-configured limit such as MaxResponseContentBufferSize or MaxResponseHeadersLength",
        _ => throw new NotSupportedException("Unexpected HttpRequestError"),
    };

    /// <summary>
    /// Applies options in a fixed order: cookies, Basic credentials and proxy on the handler, then
    /// timeout, base address and Authorization or custom default headers on the client. At most one
    /// authentication kind takes effect.
    /// </summary>
    private static System.Net.Http.HttpClient CreateHttpClient(HttpServiceResourceOptions options)
    {
        // Kind is compared without regard to case; the null check also guards the later reads of
        // options.Authentication.
        bool IsAuthenticationKind(string kind) =>
            options.Authentication != null
            && kind.Equals(options.Authentication?.Kind, StringComparison.OrdinalIgnoreCase);

        var handler = new HttpClientHandler();

        if (options.UseCookies)
        {
            handler.UseCookies = options.UseCookies;
            // A new container per client, so cookies persist across this client's requests and are
            // lost when ConfigureAsync builds a new one.
            handler.CookieContainer = new System.Net.CookieContainer();
        }

        if (IsAuthenticationKind(HttpServiceAuthenticationKinds.Basic))
        {
            // Handler credentials are offered when the server issues an authentication challenge,
            // unlike the Token and Jwt kinds, which add a header to every request.
            handler.Credentials = ParseCredential(options.Authentication.Credential);
        }

        if (options.Proxy?.Enabled ?? false)
        {
            handler.Proxy = new WebProxy(options.Proxy.Host, options.Proxy.Port)
            {
                Credentials = options.Proxy.Credential != null ? ParseCredential(options.Proxy.Credential) : null
            };
            handler.UseProxy = true;
        }

        if (options.Security?.AllowedProtocols != null)
        {
            // Resets to None before OR-ing in each listed version; for example ["tls12", "tls13"]
            // gives Tls12 | Tls13. A list naming none of these leaves None, which lets the
            // operating system choose.
            handler.SslProtocols = System.Security.Authentication.SslProtocols.None;

            var protocols = options.Security.AllowedProtocols;

            if (protocols.Contains("tls10"))
            {
                handler.SslProtocols |= System.Security.Authentication.SslProtocols.Tls;
            }

            if (protocols.Contains("tls11"))
            {
                handler.SslProtocols |= System.Security.Authentication.SslProtocols.Tls11;
            }

            if (protocols.Contains("tls12"))
            {
                handler.SslProtocols |= System.Security.Authentication.SslProtocols.Tls12;
            }

            if (protocols.Contains("tls13"))
            {
                handler.SslProtocols |= System.Security.Authentication.SslProtocols.Tls13;
            }
        }

        if (options.Security?.IgnoreCertificateErrors ?? false)
        {
            // Accepts every server certificate, so certificate failures no longer reach the
            // AuthenticationException handler in the send method.
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }

        var client = new System.Net.Http.HttpClient(handler)
        {
            // 0 waits indefinitely; without a base URI the request URIs are absolute.
            Timeout = options.ResponseTimeout > 0 ? TimeSpan.FromMilliseconds(options.ResponseTimeout) : Timeout.InfiniteTimeSpan,
            BaseAddress = options.BaseUri != null ? new Uri(options.BaseUri) : null
        };
            
        if (IsAuthenticationKind(HttpServiceAuthenticationKinds.Token))
        {
            // The token is sent as the whole Authorization value, with no scheme prefix; Jwt below
            // adds "Bearer ".
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", options.Authentication.Token);
        }
        else if (IsAuthenticationKind(HttpServiceAuthenticationKinds.Jwt))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {options.Authentication.Token}");
        }

        if (options.Headers == null) return client;
        
        // Added to every request this client sends; headers on an individual Request are added
        // alongside these.
        foreach (var header in options.Headers)
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
        }
        
        return client;
    }

    /// <summary>
    /// Reads a credential in its "Username=user\nPassword=my-passw0rd" form.
    /// </summary>
    private static NetworkCredential ParseCredential(string credential)
    {
        // Splits on the first '=' only, so "Password=x=y" yields "x=y". Lines without '=' are
        // dropped, keys are trimmed and matched without regard to case, and values keep their
        // spacing. A key repeated in the input makes ToDictionary throw.
        var fields = (credential ?? string.Empty)
            .Split('\n')
            .Select(line => line.TrimEnd('\r').Split('=', 2))
            .Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0].Trim(), pair => pair[1], StringComparer.OrdinalIgnoreCase);

        // A missing field becomes null, so for example an input holding only a Username line
        // yields a credential with a null password.
        return new NetworkCredential(fields.GetValueOrDefault("Username"), fields.GetValueOrDefault("Password"));
    }

    private static HttpRequestOperator.HttpContentEncoding DetermineContentEncoding(HttpRequestOperator.HttpContentEncoding contentEncoding, string contentType)
    {
        // 0 is the enum default, left when the request sets no encoding, and means the encoding is
        // inferred from the response media type.
        if (contentEncoding != 0) return contentEncoding;

        // Matching is exact, so "application/ld+json" or "image/png" fall through to Binary.
        return contentType switch
        {
            "application/javascript"
                or "application/json+patch"
                or "application/json"
                or "application/xml"
                or "text/javascript"
                or "application/atom+xml"
                or "application/rss+xml"
                or "text/plain"
                or "text/css"
                or "text/html"
                => HttpRequestOperator.HttpContentEncoding.Text,
            _
                => HttpRequestOperator.HttpContentEncoding.Binary
        };
    }

    /// <summary>
    /// Disposes only the configured client; temporary test clients are disposed inside
    /// TestConnectionAsync.
    /// </summary>
    public void Dispose()
    {
        Http?.Dispose();
    }

    /// <summary>
    /// The Id attributes identify fields for Orleans serialization, and the JsonPropertyName values
    /// fix the JSON names; changing either alters the serialized form of stored or exchanged
    /// requests.
    /// </summary>
    [GenerateSerializer]
    public class Request
    {
        /// <summary>
        /// Passed to new Uri or UriBuilder as given; the configured BaseAddress is not combined
        /// with it here.
        /// </summary>
        [Id(0)]
        [JsonPropertyName("uri")]
        public string Uri { get; set; }
        [Id(1)]
        [JsonPropertyName("method")]
        public string Method { get; set; }
        [Id(2)]
        [JsonPropertyName("queryParams")]
        public IDictionary<string, string> QueryParams { get; set; }
        [Id(3)]
        [JsonPropertyName("formContent")]
        public IDictionary<string, string> FormContent { get; set; }
        [Id(4)]
        [JsonPropertyName("contentType")]
        public string ContentType { get; set; }
        [Id(5)]
        [JsonPropertyName("content")]
        public byte[] Content { get; set; }
        [Id(6)]
        [JsonPropertyName("headers")]
        public Header[] Headers { get; set; }
        [Id(7)]
        [JsonPropertyName("contentEncoding")]
        public HttpRequestOperator.HttpContentEncoding ContentEncoding { get; set; }
    }
    
    /// <summary>
    /// Filled from the response; when only headers were read, the content and encoding fields keep
    /// their defaults.
    /// </summary>
    [GenerateSerializer]
    public class Response
    {
        [Id(0)]
        [JsonPropertyName("statusCode")]
        public int StatusCode { get; set; }
        [Id(1)]
        [JsonPropertyName("headers")]
        public ICollection<Header> Headers { get; set; }
        /// <summary>
        /// Serialized under the JSON name "bodyType", not "contentType".
        /// </summary>
        [Id(2)]
        [JsonPropertyName("bodyType")]
        public string ContentType { get; set; }
        /// <summary>
        /// Excluded from JSON, so binary bodies travel only through Orleans serialization; text
        /// bodies are carried in ContentText.
        /// </summary>
        [Id(3)]
        [JsonIgnore]
        public byte[] Content { get; set; }
        [Id(4)]
        [JsonPropertyName("contentText")]
        public string ContentText { get; set; }
        [Id(5)]
        [JsonPropertyName("contentEncoding")]
        public HttpRequestOperator.HttpContentEncoding ContentEncoding { get; set; }
    }
}
