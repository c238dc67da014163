/*
 * Signs in on a fresh engine with its own database, then reads the user and OAuth rows back
 * through the database executor. The asserts check that the sign-in made the user the default
 * account and kept a refresh token.
 */
using TorneTor.Persistence;
using TorneTor.Persistence.Db;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.User;
using TorneTor.Resource.Persistence;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Accounts;

[Collection(EngineCollection.Name)]
public class LoginTests
{
    [Fact]
    public async Task ALoginWithTheSignInPagesCodeStoresTheDefaultAccountAndItsTokens()
    {
        using var engine = new TestKernel();
        // The database is initialized before the sign-in, so that the rows the asserts read back
        // have somewhere to be stored.
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);

        var tokens = await engine.SignInAsync();

        var dbExecutor = engine.Get<IDbExecutor>();
        var user = await dbExecutor.InvokeAsync<IUserPersistence, UserData>((p, token) => p.LoadUserAsync(tokens.UserId, token), CancellationToken.None);
        var stored = await dbExecutor.InvokeAsync<IOAuthPersistence, OAuthInfo>((p, token) => p.LoadOAuthDataAsync(tokens.UserId, token), CancellationToken.None);
        Assert.True(user.IsDefault);
        Assert.NotNull(stored.RefreshToken);
    }
}
