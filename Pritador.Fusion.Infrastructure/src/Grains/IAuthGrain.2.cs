/*
 * Integer-keyed auth grain: initialize, authenticate a username and password to a nullable
 * AccessToken, resolve a link by id, and change a password. Every method except InitializeAsync is
 * AlwaysInterleave and may run concurrently on one activation.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Auth;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IAuthGrain : IGrainWithIntegerKey
{
    Task InitializeAsync(CancellationToken cancellationToken);

    [AlwaysInterleave]
    Task<AccessToken?> AuthenticateAsync(string username, string password,
        CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task<Link?> LinkAsync(string linkId, CancellationToken cancellationToken = default);
    
    [AlwaysInterleave]
    Task ChangePasswordAsync(ChangePassword changePassword);
}
