/*
 * Tests the OAuth path against the test server. A code taken from the login page redirect is
 * exchanged for tokens, and those tokens are used to read the user and its tenants. An expired
 * access token is refreshed by the client, the new token pair is written back to the OAuth table,
 * and the request is repeated. The server's token store is shared with its request handling, so
 * the test touches it only under its Gate lock.
 */
using System.Web;
using Ninject;
using TorneTor.Persistence.OAuth;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Rest;

[Collection(EngineCollection.Name)]
public class OAuthClientTests(ServerFixture server)
{
    private readonly StandardKernel _kernel = RestClientKernel.Create();

    [Fact]
    public async Task TheCodeOfASignInIsExchangedForTokensOfThatUser()
    {
        // A unique address per run, so the sign-in gives a fresh user for whom a single tenant is
        // expected.
        string email = $"sign-in-{Guid.NewGuid():N}@example.test";
        string code = await SignInAsync(_kernel.Get<IOAuthClientConfiguration>().GetLoginPageUriWithMail(email));

        OAuthInfo tokens = await _kernel.Get<IOAuthTokenProvider>().GetOAuthTokenForCodeAsync(code, CancellationToken.None);
        ExtendedUserData user = await _kernel.Get<IUserRestClient>().GetLoggedInUserDataAsync(tokens, CancellationToken.None);
        TenantResponse tenants = await _kernel.Get<ITenantsRestClient>().GetTenantsAsync(tokens, CancellationToken.None);

        Assert.Equal(email, user.Email);
        Assert.True(user.IsActive);
        Assert.Equal(user.TenantId, tenants.DefaultTenantId);
        Assert.Equal(user.Id, Assert.Single(tenants.Tenants).User.Id);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedStoredAndTheRequestRepeated()
    {
        string userId = await _kernel.SignInNewUserAsync(server);
        var persistence = _kernel.Get<IOAuthPersistence>();
        OAuthInfo expired = await persistence.LoadOAuthDataAsync(userId, CancellationToken.None);
        lock (server.Server.Store.Gate)
        {
            // Backdates only the access token's expiry by a minute; the refresh token stays valid,
            // so the client can refresh instead of failing.
            server.Server.Store.AccessTokens[expired.AccessToken] = (userId, DateTime.UtcNow.AddMinutes(-1));
        }

        // The call succeeds only if the refused request was refreshed and sent again.
        BaseUserData user = await _kernel.Get<IUserRestClient>().GetUserDataAsync(userId, userId, CancellationToken.None);

        OAuthInfo refreshed = await persistence.LoadOAuthDataAsync(userId, CancellationToken.None);
        Assert.Equal(userId, user.Id);
        // Both tokens differ, so the stored row holds the new pair from the refresh and not just a
        // new access token.
        Assert.NotEqual(expired.AccessToken, refreshed.AccessToken);
        Assert.NotEqual(expired.RefreshToken, refreshed.RefreshToken);
        lock (server.Server.Store.Gate)
        {
            // The new access token must be known to the server and belong to the same user.
            Assert.Equal(userId, server.Server.Store.AccessTokens[refreshed.AccessToken].UserId);
        }
    }

    /// <summary>
    /// Opens the login page with the e-mail, as the login form does, and takes the code from the
    /// redirect.
    /// </summary>
    private static async Task<string> SignInAsync(Uri loginPage)
    {
        // The cast expects the default settings to build a SocketsHttpHandler; turning off auto
        // redirect returns the redirect response itself, so its Location header can be read.
        var handler = (SocketsHttpHandler)HttpClientSettings.CreateDefaultSocketSettings();
        handler.AllowAutoRedirect = false;
        using HttpClient client = new(handler);
        using HttpResponseMessage redirect = await client.GetAsync(loginPage);
        // The sign-in code is the "code" query parameter of the redirect target.
        return HttpUtility.ParseQueryString(redirect.Headers.Location!.Query)["code"]!;
    }
}
