/*
 * Orleans-serializable record of an issued access token: its id, subject, name, admin flag, issue
 * time and optional expiry. The Id attributes fix each property's serialized field number, so
 * renumbering one breaks compatibility with data already serialized.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Auth;

[GenerateSerializer]
public class AccessToken
{
    public static readonly string Claim = "oat";
    /// <summary>
    /// Same value as ClaimTypes.Scope.
    /// </summary>
    public static readonly string ScopeClaim = "scope";

    [Id(0)] public required string Id { get; init; }
    [Id(1)] public required string Subject { get; init; }
    [Id(2)] public required string Name { get; init; }
    [Id(3)] public required DateTime IssuedAt { get; init; }
    [Id(4)] public required DateTime? ExpiresAt { get; init; }
    [Id(5)] public required bool Admin { get; init; }
}
