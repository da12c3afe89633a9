/*
 * Declares the string-keyed authentication grain contract: initialization, credential checks
 * returning an access token, token linking and password changes.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Auth;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IAuthGrain : IGrainWithStringKey
{
    Task InitializeAsync(CancellationToken cancellationToken);
    /// <summary>
    /// InitializeAsync has no AlwaysInterleave, so it runs as a normal turn; the methods marked
    /// with it may run concurrently.
    /// </summary>
    [AlwaysInterleave]
    Task<AccessToken> AuthenticateAsync(string account, string password, CancellationToken cancellationToken = default);
    [AlwaysInterleave]
    Task<Link> LinkAsync(string token, CancellationToken cancellationToken = default);
    [AlwaysInterleave]
    Task ChangePasswordAsync(ChangePassword changePassword);
}
