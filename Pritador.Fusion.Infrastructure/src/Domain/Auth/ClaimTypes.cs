namespace Pritador.Fusion.Infrastructure.Domain.Auth;

/// <summary>
/// Short claim names used when mapping an access token to and from claims; the trailing notes give
/// the matching AccessToken member.
/// </summary>
public static class ClaimTypes
{
    public static readonly string Sid = "sid"; // aka AccessToken.Id
    public static readonly string Subject = "sub"; // aka AccessToken.Subject
    public static readonly string ExpiresAt = "exp"; // aka AccessToken.ExpiresAt
    public static readonly string Scope = "scope";
    public static readonly string Name = "name"; // aka AccessToken.Name
    /// <summary>
    /// Holds the issue time of the token, not an issuer name.
    /// </summary>
    public static readonly string Issued = "iss"; // aka AccessToken.IssuedAt
    public static readonly string Admin = "admin"; // aka AccessToken.Admin
}
