/*
 * Serves two virtual commands for trying out JSON work. "evaluate" runs a JSONata query over a
 * JSON string, and "parse" turns JSON into an Arrow batch through JsonParseOperator and returns it
 * as base64. This class derives from VirtualResourceHandler, whose constructor runs first, so the
 * CSV commands registered there are available here as well. Both handlers finish synchronously and
 * report the elapsed time alongside the result.
 */
using Apache.Arrow;
using Jsonata.Net.Native;
using System.Diagnostics;
using System.Text.Json.Serialization;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Extensions;

namespace Pritador.Fusion.Pipeline.Standard.ResourceHandlers;

public class JsonResourceHandler : VirtualResourceHandler
{
    public JsonResourceHandler()
    {
        RegisterCommand<EvaluateRequest, EvaluateResponse>("evaluate", EvaluateAsync);
        RegisterCommand<ParseRequest, ParseResponse>("parse", ParseAsync);
    }

    public async Task<EvaluateResponse> EvaluateAsync(IResourceCommandContext context, EvaluateRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // A blank query or input, a failing compile and a failing evaluation all return the same
        // null result with zero time, so the caller cannot tell them apart.
        if (string.IsNullOrWhiteSpace(request.Query) || string.IsNullOrWhiteSpace(request.Input))
        {
            return new EvaluateResponse
            {
                Result = null,
                EvaluationTime = TimeSpan.Zero
            };
        }

        try
        {
            // Timing starts before the query is compiled, so EvaluationTime includes compilation
            // as well as evaluation.
            var start = Stopwatch.GetTimestamp();
            var jsonQuery = new JsonataQuery(request.Query);
            var result = jsonQuery.Eval(request.Input);

            return new EvaluateResponse
            {
                Result = result,
                EvaluationTime = Stopwatch.GetElapsedTime(start)
            };
        }
        catch (Exception)
        {
            return new EvaluateResponse
            {
                Result = null,
                EvaluationTime = TimeSpan.Zero
            };
        }
    }

    public async Task<ParseResponse> ParseAsync(IResourceCommandContext context, ParseRequest request, CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;

        if (string.IsNullOrWhiteSpace(request.Input))
        {
            return new ParseResponse
            {
                Result = null,
                EvaluationTime = TimeSpan.Zero
            };
        }

        try
        {
            var start = Stopwatch.GetTimestamp();
            // Columns is passed through as given, including null. Any exception gives a null
            // result and zero time, just as blank input does.
            var result = JsonParseOperator.Parse(request.Input, request.Columns);

            // The Arrow batch goes back base64-encoded because the response carries it as a
            // string.
            return new ParseResponse
            {
                Result = result.ToBase64(),
                EvaluationTime = Stopwatch.GetElapsedTime(start)
            };
        }
        catch (Exception)
        {
            return new ParseResponse
            {
                Result = null,
                EvaluationTime = TimeSpan.Zero
            };
        }
    }

    public class EvaluateRequest
    {
        [JsonPropertyName("input")]
        public string? Input { get; set; }
        [JsonPropertyName("query")]
        public string? Query { get; set; }
    }

    public class EvaluateResponse
    {
        [JsonPropertyName("result")]
        public string? Result { get; set; }
        [JsonPropertyName("evaluationTime")]
        public TimeSpan EvaluationTime { get; set; }
    }

    public class ParseRequest
    {
        [JsonPropertyName("input")]
        public string? Input { get; set; }
        [JsonPropertyName("columns")]
        public JsonParseOperator.ColumnMap[]? Columns { get; set; }
    }

    public class ParseResponse
    {
        [JsonPropertyName("result")]
        public string? Result { get; set; }

        public JsonParseOperator.ColumnMap[]? ColumnMap { get; set; }

        [JsonPropertyName("evaluationTime")]
        public TimeSpan EvaluationTime { get; set; }
    }
}
