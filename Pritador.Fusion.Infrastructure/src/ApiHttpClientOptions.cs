/*
 * Settings that ApiHttpClient reads at construction: base address, client credentials for the
 * token request, and JSON serializer options.
 */
using System.Text.Json;

namespace Pritador.Fusion.Infrastructure;

public class ApiHttpClientOptions
{
    public string? BaseAddress { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }

    public JsonSerializerOptions JsonOptions { get; set; } = default!;
}
