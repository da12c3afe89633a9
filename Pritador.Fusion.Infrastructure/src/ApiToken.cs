/*
 * Holds a bearer access token and its scope, with an absolute expiry computed at construction from
 * the relative lifetime. ApiHttpClient reuses the token until IsExpired turns true.
 */
using System.Text.Json;

namespace Pritador.Fusion.Infrastructure;

public class ApiToken
{
    public string?        AccessToken { get; set; }
    public string?        Scope       { get; set; }
    public DateTimeOffset DateExpires { get; set; }

    /// <summary>
    /// There is no early margin. A token built with expires_in 3600 at 12:00:00 UTC counts as
    /// expired from 13:00:00 on.
    /// </summary>
    public bool      IsExpired        => DateTimeOffset.UtcNow >= DateExpires;
    
    public ApiToken(string? accessToken, string? scope, int expiresIn)
    {
        this.AccessToken = accessToken;
        this.Scope       = scope;
        this.DateExpires = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
    }

    /// <summary>
    /// Reads an OAuth token response (access_token, scope, expires_in); null when it holds no
    /// access token.
    /// </summary>
    public static ApiToken? Parse(string json)
    {
        // Invalid JSON throws JsonException here rather than returning null.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        if (!root.TryGetProperty("access_token", out var accessToken))
        {
            return null;
        }

        var scope = root.TryGetProperty("scope", out var s) ? s.GetString() : null;
        // A missing expires_in gives 0, so the token is already expired and the next call fetches
        // another. A non-integer value makes GetInt32 throw.
        var expiresIn = root.TryGetProperty("expires_in", out var e) ? e.GetInt32() : 0;

        return new ApiToken(accessToken.GetString(), scope, expiresIn);
    }
}
