/*
 * Tests sign-in through the auth grain and how calls are accepted or refused by the access token
 * placed in the Orleans RequestContext. Tokens come either from cluster.SignIn, from a token set
 * by hand (an expired one, or the anonymous token of a dashboard link), or from AuthenticateAsync
 * for checking its results. The password change restores the fixture's admin password in a finally
 * block, because the other tests of the shared cluster sign in with it.
 */
using Orleans.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Auth;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Tests.Host;

namespace Pritador.Tests.Api;

/// <summary>
/// Sign-in through IAuthGrain and the AuthFilter that guards [Authorize] calls, called from the
/// gateway as a client would.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class AuthTests(ClusterFixture cluster)
{
    /// <summary>
    /// All tests use the single auth grain under key 0.
    /// </summary>
    private IAuthGrain Auth => cluster.Grains.GetGrain<IAuthGrain>(0);

    [Fact]
    public async Task Authenticate_RightPasswordGivesAnAdminSession_WrongPasswordOrUserIsRefused()
    {
        // A correct admin login yields an admin token valid for two hours, and each login gets a
        // new token id, as the second call below shows.
        var token = await Auth.AuthenticateAsync(ClusterFixture.AdminUsername, ClusterFixture.AdminPassword);

        Assert.NotNull(token);
        Assert.Equal((ClusterFixture.AdminUsername, true), (token.Subject, token.Admin));
        Assert.Equal(TimeSpan.FromHours(2), token.ExpiresAt - token.IssuedAt);
        Assert.NotEqual(token.Id, (await Auth.AuthenticateAsync(ClusterFixture.AdminUsername, ClusterFixture.AdminPassword))!.Id);

        // A wrong password for a real user and any password for an unknown user are refused with
        // the same code and message, so a caller can't tell which part was wrong.
        foreach (var (user, password) in new[] { (ClusterFixture.AdminUsername, "wrong"), ("nobody", ClusterFixture.AdminPassword) })
        {
            var refused = await Assert.ThrowsAsync<ApiException>(() => Auth.AuthenticateAsync(user, password));
            Assert.Equal(("00001", "Invalid credentials"), (refused.Code, refused.Message));
        }
    }

    [Fact]
    public async Task AuthorizeCall_WithAnExpiredToken_IsRefused()
    {
        // Fetching the system flags serves only as a call that needs a valid token.
        var flags = cluster.Grains.GetGrain<ISystemFlagsGrain>(Guid.Empty);

        // The token is set by hand rather than through AuthenticateAsync: issued three hours ago,
        // it expired one hour ago.
        RequestContext.Set("AccessToken", new AccessToken
        {
            Id = "expired", Subject = ClusterFixture.AdminUsername, Name = "admin", Admin = true,
            IssuedAt = DateTime.UtcNow.AddHours(-3), ExpiresAt = DateTime.UtcNow.AddHours(-1)
        });
        var expired = await Assert.ThrowsAsync<ApiException>(() => flags.FetchAsync(default));
        // Expiry shares code 00001 with a failed login but reports Unauthorized instead of Invalid
        // credentials.
        Assert.Equal(("00001", "Unauthorized"), (expired.Code, expired.Message));

        cluster.SignIn();
        // After SignIn the same call goes through, so the refusal came from the expired token
        // alone.
        await flags.FetchAsync(default);
    }

    [Fact]
    public async Task Link_OfADashboardResource_GivesAnAnonymousTokenWithoutAdminRights()
    {
        cluster.SignIn();
        var id = Guid.NewGuid();
        // A dashboard resource is stored under a new id so the link it gets belongs to this test
        // only.
        await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty)
            .CreateAsync(new Resource(id, "board", "presentation/dashboard", 1, DateTime.UtcNow, DateTime.UtcNow, new Dictionary<string, string>()));
        var resource = cluster.Grains.GetGrain<IResourceGrain>(id);

        var linkId = await resource.CreateLinkAsync();
        // Creating a link twice returns the same id, so a resource has one link.
        Assert.Equal(linkId, await resource.CreateLinkAsync());

        // Resolving the link gives the resource id as Ref, kind and intent in Data, and a token
        // whose id is the link id, with subject anonymous, no admin right and no expiry.
        var link = await Auth.LinkAsync(linkId);
        Assert.NotNull(link);
        Assert.Equal(id.ToString(), link.Ref);
        Assert.Equal(("resource", "presentation"), (link.Data["kind"].ToString(), link.Data["intent"].ToString()));
        var token = link.AccessToken!;
        Assert.Equal((linkId, "anonymous", false, (DateTime?)null), (token.Id, token.Subject, token.Admin, token.ExpiresAt));
        // An unknown link id gives null rather than an exception.
        Assert.Null(await Auth.LinkAsync("no-such-link"));

        // Only dashboards can be linked.
        var socket = await Network.HostRuns.CreateResourceAsync(cluster, "network/socket", new());
        var unsupported = await Assert.ThrowsAsync<ApiException>(() => cluster.Grains.GetGrain<IResourceGrain>(socket).CreateLinkAsync());
        Assert.Equal(("00003", "Unsupported resource kind"), (unsupported.Code, unsupported.Message));

        // The anonymous token opens signed-in calls but no administrator call.
        RequestContext.Set("AccessToken", token);
        await cluster.Grains.GetGrain<IPreferencesStoreGrain>(Guid.Empty).GetAsync();
        // Reading preferences works with the anonymous token, but creating a link is refused with
        // 00009, so it needs an admin.
        var forbidden = await Assert.ThrowsAsync<ApiException>(() => resource.CreateLinkAsync());
        Assert.Equal(("00009", "Forbidden"), (forbidden.Code, forbidden.Message));
    }

    [Fact]
    public async Task ChangePassword_NeedsTheCurrentPassword_ThenOnlyTheNewOneSignsIn()
    {
        cluster.SignIn();
        // The new password only has to differ from the fixture's, which the finally block puts
        // back.
        const string newPassword = "New-Passw0rd";

        // A wrong current password is refused here with 00003, not the 00001 that a failed
        // AuthenticateAsync gives.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => Auth.ChangePasswordAsync(new ChangePassword
        {
            Username = ClusterFixture.AdminUsername, CurrentPassword = "wrong", Password = newPassword
        }));
        Assert.Equal(("00003", "Invalid credentials"), (wrong.Code, wrong.Message));

        await Auth.ChangePasswordAsync(new ChangePassword
        {
            Username = ClusterFixture.AdminUsername, CurrentPassword = ClusterFixture.AdminPassword, Password = newPassword
        });
        // The finally block restores the fixture's password even when an assertion fails, since
        // the other tests of the shared cluster sign in with it.
        try
        {
            await Assert.ThrowsAsync<ApiException>(() => Auth.AuthenticateAsync(ClusterFixture.AdminUsername, ClusterFixture.AdminPassword));
            Assert.NotNull(await Auth.AuthenticateAsync(ClusterFixture.AdminUsername, newPassword));
        }
        finally
        {
            await Auth.ChangePasswordAsync(new ChangePassword
            {
                Username = ClusterFixture.AdminUsername, CurrentPassword = newPassword, Password = ClusterFixture.AdminPassword
            });
        }
    }
}
