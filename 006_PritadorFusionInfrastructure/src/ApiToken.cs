namespace Pritador.Fusion.Infrastructure;

public class ApiToken
{
    public string?        AccessToken { get; set; }
    public string?        Scope       { get; set; }
    public DateTimeOffset DateExpires { get; set; }

    public bool      IsExpired        => DateTimeOffset.UtcNow >= DateExpires;
    
    /// <summary>
    /// expiresIn counts seconds from construction, e.g. 3600 expires one hour after this
    /// constructor runs.
    /// </summary>
    public ApiToken(string? accessToken, string? scope, int expiresIn)
    {
        this.AccessToken = accessToken;
        this.Scope       = scope;
        this.DateExpires = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
    }
}
