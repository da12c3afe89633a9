/*
 * Sends one HTTP request per incoming record batch to a web service described by a configured
 * resource, and emits the response as a one-row batch. InitializeAsync reads the operator options
 * and the resource's HttpServiceResourceOptions, and stops with a fatal error when either is
 * unusable. ExecuteAsync asks CreateRequestAsync for a request, which validates headers once,
 * builds the URL from the resource base URI and the templated path, and takes the body from a
 * column or a template. Requests that cannot be built, and ApiException failures, send the input
 * batch unchanged to the Error selector.
 */
using System.Net.Http.Headers;
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.ExpressionEngine;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Standard.WebService;
using HttpClient = Pritador.Fusion.Pipeline.Standard.WebService.HttpClient;

namespace Pritador.Fusion.Pipeline.Standard;

public class HttpRequestOperator : BasePipelineOperator
{
	#region Types

	/// <summary>
	/// Used as the request content type when none is configured, and as the response content type
	/// when the service reports none.
	/// </summary>
	private static readonly string DefaultContentType = "application/octet-stream";

	public enum Selector
	{
		Success,
		Error
	}

	/// <summary>
	/// None sends no body; Column takes the body from the first row of ContentColumn; Template
	/// renders ContentTemplate against the batch.
	/// </summary>
	public enum HttpContentSource
	{
		None,
		Column,
		Template
	}

	public enum HttpContentEncoding
	{
		Auto,
		Binary,
		Text
	}
	
	public class Options
	{
		public string Method { get; set; }
		public string Url { get; set; }

		/// <summary>
		/// The resource containing all the relevant configuration and authentication details for the target Web Service
		/// </summary>
		public Guid Resource { get; set; }

		public IDictionary<string, string> QueryParams { get; set; }
		public IDictionary<string, string> Headers { get; set; }
		public HttpContentEncoding ContentEncoding { get; set; }
		public HttpContentSource ContentSource { get; set; }
		public string ContentType { get; set; }
		public string ContentColumn { get; set; }
		public string ContentTemplate { get; set; }
	}
	#endregion
	private readonly IExpressionEvaluatorFactory _expressionEvaluatorFactory;

	public HttpRequestOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory) {
		_expressionEvaluatorFactory = expressionEvaluatorFactory;
		// Starting with no headers lets requests go out without headers when Options.Headers is
		// null, since validation then never replaces this array.
		_headers = System.Array.Empty<Header>();
	}

	private HttpServiceResourceOptions _resourceOptions;
	private Options                    _options;
	private Header[]                   _headers = null;
	/// <summary>
	/// Set by the first CreateRequestAsync call that sees configured headers, so header validation
	/// runs once per operator instance.
	/// </summary>
	private bool                       _headersValidated = false;
	
	

	public override async Task InitializeAsync(IPipelineOperatorContext context)
	{
		_options = context.Configuration<Options>();

		// ContentColumn is required when the content comes from a column.
		if (_options.ContentSource == HttpContentSource.Column && string.IsNullOrWhiteSpace(_options.ContentColumn))
		{
			context.FatalError("Content column option is not set");
			return;
		}

		// load the referenced resource
		var resource = await context.GetResourceAsync(_options.Resource);
		
		// retrieve the relevant web service resource configuration that will drive the operation of this operator
		var webServiceConfig = resource?.Configuration.GetConfiguration<HttpServiceResourceOptions>();
		if (webServiceConfig == null)
		{
			context.FatalError("Could not load resource configuration");
			return;
		}
		_resourceOptions = webServiceConfig;
		
		// for query param management, we use a dictionary to remove any duplicates (overridden by the Operator config)
		var queryParams = new Dictionary<string, string>();
		queryParams.AddOrReplaceAll(_options.QueryParams);

		
		
		if (webServiceConfig.BaseUri == null)
		{
			context.FatalError("No Base URI configured for HTTP resource");
			return;
		}
	}

	async ValueTask<HttpClient.Request> CreateRequestAsync(IPipelineOperatorContext context, RecordBatch data, Options options, CancellationToken cancellationToken)
	{
		// Returning null from this method tells ExecuteAsync to log a generic error and route the
		// input batch to Error.
		if (!HttpClient.TryGetHttpMethod(_options?.Method, out var method)) {
			context.Error($"Unsupported HTTP method <{_options?.Method}>");
			return null;
		}

		if (!_headersValidated && _options.Headers != null) { // avoid doing this on operator invocation
			_headersValidated = true;
			// A throwaway HttpRequestMessage only tests whether each header name and value is
			// accepted; rejected headers are dropped with a warning and never sent.
			using var request          = new HttpRequestMessage();
			var       validatedHeaders = new Dictionary<string, string>();
			foreach (var kv in _options.Headers)
			{
				if (request.Headers.TryAddWithoutValidation(kv.Key, kv.Value)) {
					validatedHeaders.Add(kv.Key, kv.Value);
				}
				else {
					context.Warning($"Unable to add header '{kv.Key}' with a value of '{kv.Value}'");
				}
			}

			_headers = validatedHeaders.Select(x => new Header() { Key = x.Key, Value = x.Value }).ToArray();
		}

		Uri uri;

		// CreateRequestUrlAsync logs its own error before rethrowing, so the exception is
		// swallowed here.
		try {
			uri        = await CreateRequestUrlAsync(context, _options, data);
		}
		catch(Exception) {
			return null; // errors are already logged
		}
		
		byte[] content = options.ContentSource switch
			{
				HttpContentSource.Column => CreateContentFromColumnValue(),
				HttpContentSource.Template => await CreateContentFromTemplateAsync(),
				_ => null
			};

		// Column and template content report their own errors; no request goes out without its body.
		if (content == null && options.ContentSource is HttpContentSource.Column or HttpContentSource.Template) {
			return null;
		}

		// Method is passed as the configured string. The query parameters go both into QueryParams
		// and into Uri, where CreateRequestUrlAsync has already set them.
		return new HttpClient.Request
		{
			Uri = uri.ToString(),
			ContentType = options.ContentType ?? DefaultContentType,
			Headers = _headers,
			Method = options.Method,
			QueryParams = options.QueryParams,
			Content = content
		};


		// Only the first row's value is sent as the body: strings are UTF-8 encoded and binary
		// values copied; any other column type is reported and yields null.
		byte[] CreateContentFromColumnValue()
		{
			if (data.IsEmpty()) {
				context.Error(PipelineConstants.EmptyDatasetMessage);
				return null;
			}
			
			if (data.IsMissingColumns(new[] { options.ContentColumn }, out var missingColumnMessage))
			{
				context.Error(missingColumnMessage);
				return null;
			}

			var c = data.Column(options.ContentColumn);

			if (c is StringArray cs && cs.Length > 0)
				return System.Text.Encoding.UTF8.GetBytes(cs.GetString(0));
			if (c is BinaryArray cb && cb.Length > 0)
				return cb.GetBytes(0).ToArray();
			
			if (c != null) {
				context.Error("Content column <{0}> of type <{1}> is unsupported", options.ContentColumn,
					c.Data.DataType.Name);
			}

			return null;
		}

		async ValueTask<byte[]> CreateContentFromTemplateAsync()
		{
			if (string.IsNullOrWhiteSpace(options.ContentTemplate)) {
				context.Error("Content template is empty or invalid");
				return null;
			}

			byte[] bytes;

			try {
				// The template is rendered against the whole batch and its text result is UTF-8
				// encoded; expression errors get their displayable message, other failures a hint
				// to check the template.
				var tmpl = _expressionEvaluatorFactory.CreateTemplateEvaluator(options.ContentTemplate, new ExpressionTemplateEvalOptions { Optimize = true });
				var res = await tmpl.EvaluateWithDataAsync(data, cancellationToken);
				bytes = System.Text.Encoding.UTF8.GetBytes(res.Content);
			}
			catch (ExpressionException exprEx) {
				context.Error(exprEx, "The content template encountered an error: " + exprEx.GetDisplayableMessage());
				return null;
			}
			catch (Exception ex) {
				context.Error("Failed to evaluate the content template: " + ex.Message + ". Check that the content template is valid and is receiving the expected data.");
				return null;
			}

			return bytes;
		}
	}

	public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
	{
		try {
			// _resourceOptions stays null when InitializeAsync stopped before loading the resource
			// configuration, so execution ends with a fatal error instead of sending.
			if (_options == null || _resourceOptions == null) {
				context.FatalError("HTTP client is not available");
				return;
			}

			var message = await CreateRequestAsync(context, data, _options, cancellationToken);
			if (message == null) {
				context.Error("Could not create an HTTP message due to invalid or missing configuration");
				await context.EmitAsync(data, Selector.Error);
				return;
			}

			// The HTTP client comes from the same resource whose options built the URL.
			var httpClient =  context.GetResourceTrait<IHttpClient>(_options.Resource);
			
			var response = await httpClient.SendRequestAsync(message, cancellationToken);

			if (message.Uri == null || !Uri.TryCreate(message.Uri, UriKind.RelativeOrAbsolute, out var uri)) {
				context.Error($"Request URI is empty or not a valid URI");
				await context.EmitAsync(data, Selector.Error);
				return;
			}

			var uriRaw      = uri.GetComponents(UriComponents.SerializationInfoString, UriFormat.UriEscaped);
			var contentType = response.ContentType ?? DefaultContentType;
			var statusCode  = response.StatusCode;
			// Timestamp defaults to the current UTC time in ticks and is replaced by the
			// response's Date header when one is present, matched case-insensitively.
			var timestamp   = DateTimeOffset.UtcNow.Ticks;

			var dateHeader = response.Headers?.FirstOrDefault(x =>
				x.Key?.Equals("date", StringComparison.InvariantCultureIgnoreCase) ?? false);

			if (dateHeader?.Value != null) {
				timestamp = DateTimeOffset.Parse(dateHeader.Value).Ticks;
			}

			// The output is a single row; each Append builder adds exactly one value.
			var rb = new RecordBatch.Builder().Append("Url", false, b => b.String(x => x.Append(uriRaw)))
				.Append("Timestamp", false, b => b.Int64(x => x.Append(timestamp)))
				.Append("StatusCode", false, b => b.Int64(x => x.Append((long)statusCode)))
				.Append("ContentType", false, b => b.String(x => x.Append(contentType)));

			// Binary content takes precedence over text; when the response carries neither, the
			// batch has no Content column.
			if (response.Content != null) {
				rb.Append("Content", false, b => b.Binary(x => x.Append(response.Content.AsEnumerable())));
			}
			else if (response.ContentText != null) {
				rb.Append("Content", false, b => b.String(x => x.Append(response.ContentText)));
			}

			await context.EmitAsync(rb.Build(), Selector.Success);
		}
		catch (ApiException ex) {
			context.Error(ex, "There was a problem completing the HTTP request");
			await context.EmitAsync(data, Selector.Error);
		}
	}

	private async ValueTask<Uri> CreateRequestUrlAsync(IPipelineOperatorContext context, Options options, RecordBatch data)
	{
		// Trimming the slash from the base's end and from the path's start joins them with exactly
		// one slash: base 'svc/' and path '/items' give 'svc/items', and a null path leaves just
		// 'svc/'.
		var baseUri = _resourceOptions?.BaseUri?.TrimEnd('/') ?? string.Empty;
		var reqUri = options.Url?.TrimStart('/') ?? string.Empty;
		var fullReqUri = baseUri + "/" + reqUri;

		// Template placeholders are replaced with values escaped by EncodeUriExpression, so a
		// value such as 'a b' becomes 'a%20b' in the URL.
		var urlExpr = _expressionEvaluatorFactory.CreateTemplateEvaluator(fullReqUri, new ExpressionTemplateEvalOptions
		{
			Optimize = true,
			ValueEncoder = EncodeUriExpression,
		});

		ExpressionTemplateResult urlRes;
		try {
			urlRes = await urlExpr.EvaluateWithDataAsync(data);
		}
		catch(ExpressionException e) {
			context.Error(e, "The Request URI expression template could not be evaluated: " + e.GetDisplayableMessage());
			throw;
		}
		catch(Exception e) {
			context.Error(e, "The Request URI expression template could not be evaluated due to an unexpected error: " + e.Message );
			throw;
		}

		try {
			// Setting Query replaces any query string produced by the template with the configured
			// QueryParams, or with an empty query when there are none.
			var builder = new UriBuilder(urlRes.Content) {
				Query = options.QueryParams?.ToQueryString() ?? string.Empty
			};
			return builder.Uri;
		}
		catch(UriFormatException e) {
			context.Error(e, $"The URI generated for the HTTP request ({urlRes.Content}) is invalid: {e.Message})");
			throw;
		}
	}

	/// <summary>
	/// A null ToString result is escaped as an empty string.
	/// </summary>
	private static string EncodeUriExpression(ExpressionEngine.Runtime.Value value)
	{
		return Uri.EscapeDataString(value.ToString() ?? string.Empty);
	}
}
