/*
 * Checks that a user's tenant settings on the test server reach the local database. The test sets
 * document-deletion on the server through the test-only route, pulls the settings with
 * UpdateUserTenantSettingsAsync, and reads the stored value back through IUserSettingsPersistence.
 */
using TorneTor.Persistence.User;
using TorneTor.Resource.Users;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Accounts;

/// <summary>
/// The settings the server holds for a user reach the local database through the engine's
/// REST clients and SQLite persistence.
/// </summary>
[Collection(EngineCollection.Name)]
public sealed class UserSettingsResourceTests(ServerFixture server)
{
    [Fact]
    public async Task TheSettingsInEffectOnTheServerReplaceTheStoredOnes()
    {
        using var engine = new TestKernel();
        string userId = (await engine.StartSignedInAsync()).UserId;
        var resource = engine.Get<UserSettingsResource>();

        // The setting is turned on first, so the value read below can come only from this pull.
        await server.CallAsync(HttpMethod.Put, $"/_test/users/{userId}/settings/document-deletion", new { Enabled = true });
        await resource.UpdateUserTenantSettingsAsync(userId, CancellationToken.None);
        bool enabledFirst = await engine.InvokeAsync<IUserSettingsPersistence, bool>((p, token) => p.GetAsync("document-deletion", userId, token));

        // The second round switches the setting off, which shows that the stored row is replaced
        // and not just inserted once.
        await server.CallAsync(HttpMethod.Put, $"/_test/users/{userId}/settings/document-deletion", new { Enabled = false });
        await resource.UpdateUserTenantSettingsAsync(userId, CancellationToken.None);
        bool enabledThen = await engine.InvokeAsync<IUserSettingsPersistence, bool>((p, token) => p.GetAsync("document-deletion", userId, token));

        Assert.True(enabledFirst);
        Assert.False(enabledThen);
    }
}
