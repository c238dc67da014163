/*
 * Creates one e-mail with accounts in two tenants on the test server and signs it in on a fresh
 * engine. Each stored OAuth row is then checked by looking its access token up in the server's
 * store under the store's gate. The tests cover the token exchange at sign-in and the user sync
 * run restoring a token saved under the wrong account. They also cover token recovery, which
 * re-authenticates through a replaced login-window delegate that signs in again for the e-mail
 * asked for.
 */
using System.Text.Json;
using TorneTor.Notification;
using TorneTor.Persistence.OAuth;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Service.User;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Accounts;

/// <summary>
/// The tokens of a sign-in's accounts: exchanged for another tenant's account at sign-in, swapped
/// back by the status check when a stored token names another account (FixTenantOAuthAction), and
/// the account's end when its refresh token is spent.
/// </summary>
[Collection(EngineCollection.Name)]
public class TokenTests(ServerFixture server)
{
    [Fact]
    public async Task TheAccountInAnotherTenantGetsATokenExchangedFromTheSignInsToken()
    {
        var (email, first, second) = await TwoTenantsAccountsAsync();
        using var engine = new TestKernel();

        var tokens = await engine.StartSignedInAsync(email);

        // The sign-in lands on the default tenant's account. The second account's row holds a
        // token the server issued to that second account.
        Assert.Equal(first, tokens.UserId);
        Assert.Equal(second, OwnerOnServer(await LoadTokenAsync(engine, second)));
    }

    [Fact]
    public async Task AStoredTokenOfAnotherAccountIsSwappedBackByTheStatusCheck()
    {
        var (email, first, second) = await TwoTenantsAccountsAsync();
        using var engine = new TestKernel();
        await engine.StartSignedInAsync(email);
        OAuthInfo firstTokens = await LoadTokenAsync(engine, first);
        // The copy keeps the first account's tokens. Saving it under the second id makes the
        // second row carry a token the server maps to the first account, as the assert below
        // confirms before the sync run.
        OAuthInfo mixedUp = firstTokens.Copy();
        mixedUp.UserId = second;
        await engine.Get<IOAuthPersistence>().UpdateOAuthDataAsync(mixedUp, CancellationToken.None);
        Assert.Equal(first, OwnerOnServer(await LoadTokenAsync(engine, second)));

        // One direct run of the user sync must notice the mismatch and store a token owned by the
        // second account again, while the first account keeps its own token.
        await engine.Get<UserSyncService>().TestRunDirectAsync(CancellationToken.None);

        Assert.Equal(second, OwnerOnServer(await LoadTokenAsync(engine, second)));
        Assert.Equal(first, OwnerOnServer(await LoadTokenAsync(engine, first)));
    }

    [Fact]
    public async Task SigningInAgainAfterTheTokensAreLostGivesEveryAccountOfTheLoginANewToken()
    {
        var (email, first, second) = await TwoTenantsAccountsAsync();
        using var engine = new TestKernel();
        await engine.StartSignedInAsync(email);
        OAuthInfo lostFirst = await LoadTokenAsync(engine, first);
        OAuthInfo lostSecond = await LoadTokenAsync(engine, second);
        // This stays null until the window delegate runs, so the poll below can tell when recovery
        // has reached re-authentication.
        bool? signedInAgain = null;
        // The re-authentication window as the tray's login window runs it for the e-mail asked for.
        Notifications.ShowLoginWindowForReAuth = (title, reAuthEmail) =>
        {
            // The delegate returns a plain bool, so it blocks on the async re-authentication and
            // returns its result as the window's answer.
            signedInAgain = ReAuthAsync(engine, reAuthEmail).GetAwaiter().GetResult();
            return signedInAgain.Value;
        };

        // Recovery is started for the first account only. The asserts then require new tokens for
        // both accounts, each owned by its own account.
        engine.Get<ITokenRecoveryResource>().RecoverTokenInBackground(first, CancellationToken.None);

        Assert.True(await Poll.UntilAsync(() => signedInAgain != null));
        Assert.True(signedInAgain);
        OAuthInfo newFirst = await LoadTokenAsync(engine, first);
        OAuthInfo newSecond = await LoadTokenAsync(engine, second);
        Assert.NotEqual(lostFirst.AccessToken, newFirst.AccessToken);
        Assert.NotEqual(lostSecond.AccessToken, newSecond.AccessToken);
        Assert.Equal(first, OwnerOnServer(newFirst));
        Assert.Equal(second, OwnerOnServer(newSecond));
    }

    private static async Task<bool> ReAuthAsync(TestKernel engine, string email)
    {
        // Gets fresh tokens for the e-mail and fetches the user they belong to, then passes both
        // to the login resource's re-authentication.
        OAuthInfo tokens = await engine.Kernel.GetTokensAsync(email);
        UserData user = await engine.Get<IUserRestClient>().GetLoggedInUserDataAsync(tokens, CancellationToken.None);
        return await engine.Get<ILoginResource>().ReAuthForCredentialsAsync(tokens, user, CancellationToken.None);
    }

    /// <summary>
    /// A sign-in e-mail with an account in the server's default tenant and one in a new tenant.
    /// </summary>
    private async Task<(string Email, string First, string Second)> TwoTenantsAccountsAsync()
    {
        // A new e-mail and tenant name on each run keep these accounts apart from those of other
        // tests on the same server.
        string email = $"two-{Guid.NewGuid():N}@example.test";
        JsonElement tenant = await server.CallAsync(HttpMethod.Post, "/_test/tenants", new { Name = "Second " + Guid.NewGuid().ToString("N")[..8] });
        // This account is created without a tenant id, so it lands in the server's default tenant.
        JsonElement first = await server.CallAsync(HttpMethod.Post, "/_test/users", new { Email = email });
        JsonElement second = await server.CallAsync(HttpMethod.Post, "/_test/users", new { Email = email, TenantId = tenant.GetProperty("id").GetString() });
        return (email, first.GetProperty("id").GetString()!, second.GetProperty("id").GetString()!);
    }

    private static Task<OAuthInfo> LoadTokenAsync(TestKernel engine, string userId)
    {
        return engine.InvokeAsync<IOAuthPersistence, OAuthInfo>((p, t) => p.LoadOAuthDataAsync(userId, t));
    }

    private string OwnerOnServer(OAuthInfo tokens)
    {
        // The owner is read under the store's gate, the same lock the tests take when they change
        // the store's token maps.
        lock (server.Server.Store.Gate)
        {
            return server.Server.Store.AccessTokens[tokens.AccessToken].UserId;
        }
    }
}
