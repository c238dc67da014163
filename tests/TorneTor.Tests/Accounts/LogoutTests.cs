/*
 * Each test starts a signed-in engine and makes the account's tenant folder as at start. It then
 * drives one path that ends an account: the tray's logout, the status check followed by a sync
 * run, or declining to sign in again during token recovery. The login and question windows are
 * replaced through the Notifications delegates, so each path can be observed without any UI. The
 * user, OAuth and registry rows and the tenant folder are then checked in the database and on
 * disk.
 */
using System.Text.Json;
using TorneTor.Notification;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Tenants;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using TorneTor.Service.Sync;
using TorneTor.Service.User;
using TorneTor.Tests.Support;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;

namespace TorneTor.Tests.Accounts;

/// <summary>
/// Signing accounts out: their tenant folder leaves the sync folder and their rows leave the
/// database (UserDeletionResource, UserDataDeletionResource), all of them at once or only some.
/// </summary>
[Collection(EngineCollection.Name)]
public class LogoutTests(ServerFixture server)
{
    [Fact]
    public async Task LoggingOutFromTheTrayRemovesEveryAccountButKeepsTheSettings()
    {
        using var engine = new TestKernel();
        var tokens = await engine.StartSignedInAsync();
        string tenantFolder = await SyncTenantFolderAsync(engine, tokens.UserId);
        var settings = engine.Get<ISettingsResource>();
        settings.LoadSettings();
        // This setting is changed so that the restart below can show the logout removed the
        // accounts but kept the settings.
        settings.FileSizeLimitMB = 250;
        bool loginShown = false;
        // This records that the logout asked for the login window, without opening one.
        Notifications.ShowLoginWindow = () => loginShown = true;

        await engine.Get<ICore>().LogoutAndShowLoginWindowAsync();

        Assert.Empty(await engine.InvokeAsync<IUserPersistence, IEnumerable<UserData>>((p, t) => p.LoadAllUsersAsync(t)));
        Assert.Empty(await engine.InvokeAsync<IOAuthPersistence, IEnumerable<OAuthInfo>>((p, t) => p.GetAllOAuthDataAsync(t)));
        Assert.Empty(await engine.InvokeAsync<IRegistryPersistence, IEnumerable<RegistryEntry>>((p, t) => p.LoadAllNoTrackingAsync(t)));
        Assert.False(Directory.Exists(tenantFolder));
        Assert.True(loginShown);
        // After the restart, the 250 MB limit is read back by a new settings instance, not by the
        // object that set it.
        engine.Restart();
        engine.Get<ISettingsResource>().LoadSettings();
        Assert.Equal(250, engine.Get<ISettingsResource>().FileSizeLimitMB);
    }

    /// <summary>
    /// There are three server-side causes, each with the status and role the status check should
    /// store before sign-out. The first is an access token that has expired and whose refresh token
    /// is gone; the second is a blocked user; the third is a user turned into a guest.
    /// </summary>
    [Theory]
    [InlineData("refresh-token-spent", "deleted", "user")]
    [InlineData("blocked", "blocked", "user")]
    [InlineData("guest", "active", "guest")]
    public async Task AnAccountTheServerNoLongerServesIsMarkedByTheStatusCheckAndSignedOut(string cause, string status, string role)
    {
        using var engine = new TestKernel();
        var tokens = await engine.StartSignedInAsync();
        string tenantFolder = await SyncTenantFolderAsync(engine, tokens.UserId);
        if (cause == "blocked")
        {
            await server.CallAsync(HttpMethod.Put, $"/_test/users/{tokens.UserId}", new { Status = "blocked" });
        }
        else if (cause == "guest")
        {
            await server.CallAsync(HttpMethod.Put, $"/_test/users/{tokens.UserId}", new { Role = "guest" });
        }
        else
        {
            // The store is changed under its gate. The access token is made to expire one minute
            // ago and its refresh token is removed, so the account can no longer renew its tokens.
            lock (server.Server.Store.Gate)
            {
                server.Server.Store.AccessTokens[tokens.AccessToken] = (tokens.UserId, DateTime.UtcNow.AddMinutes(-1));
                server.Server.Store.RefreshTokens.Remove(tokens.RefreshToken);
            }
        }
        bool loginShown = false;
        Notifications.ShowLoginWindow = () => loginShown = true;

        // The status check only marks the user. The row is read between the two runs because the
        // sync run that follows removes it, so status and role can only be asserted from this
        // copy.
        await engine.Get<UserStatusService>().TestRunDirectAsync(CancellationToken.None);
        UserData marked = await LoadUserAsync(engine, tokens.UserId);
        await engine.Get<SyncService>().TestRunDirectAsync(CancellationToken.None);

        Assert.Equal(status, marked.Status);
        Assert.Equal(role, marked.Role);
        Assert.Null(await LoadUserAsync(engine, tokens.UserId));
        Assert.Null(await engine.InvokeAsync<IOAuthPersistence, OAuthInfo>((p, t) => p.LoadOAuthDataAsync(tokens.UserId, t)));
        Assert.False(Directory.Exists(tenantFolder));
        Assert.True(loginShown);
    }

    [Fact]
    public async Task DecliningToSignInAgainAfterTokensAreLostSignsOutOnlyThatLogin()
    {
        using var engine = new TestKernel();
        // There are two sign-ins in different tenants, and only the first one loses its tokens.
        var lost = await engine.StartSignedInAsync();
        string otherEmail = $"other-{Guid.NewGuid():N}@example.test";
        JsonElement tenant = await server.CallAsync(HttpMethod.Post, "/_test/tenants", new { Name = "Other " + Guid.NewGuid().ToString("N")[..8] });
        await server.CallAsync(HttpMethod.Post, "/_test/users", new { Email = otherEmail, TenantId = tenant.GetProperty("id").GetString() });
        var kept = await engine.SignInAsync(otherEmail);
        string lostFolder = await SyncTenantFolderAsync(engine, lost.UserId);
        // Every question window is answered with false, as a user would answer by declining to
        // sign in again.
        Notifications.ShowQuestionWindow = (title, message, description, _, _, _, _, _) => new QuestionDialogResult(false, false);

        engine.Get<ITokenRecoveryResource>().RecoverTokenInBackground(lost.UserId, CancellationToken.None);

        // Recovery runs in the background, so the test polls until the lost user's row is gone and
        // only then checks the rest.
        Assert.True(await Poll.UntilAsync(async () => await LoadUserAsync(engine, lost.UserId) == null));
        Assert.Null(await engine.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, t) => p.LoadTenantForUserAsync(lost.UserId, t)));
        Assert.False(Directory.Exists(lostFolder));
        // The other sign-in's user, token and tenant rows must all still be present.
        Assert.NotNull(await LoadUserAsync(engine, kept.UserId));
        Assert.NotNull(await engine.InvokeAsync<IOAuthPersistence, OAuthInfo>((p, t) => p.LoadOAuthDataAsync(kept.UserId, t)));
        Assert.NotNull(await engine.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, t) => p.LoadTenantForUserAsync(kept.UserId, t)));
    }

    /// <summary>
    /// The tenant folders are made as at start (TenantSyncResource.SyncAllTenantsAsync); returns the
    /// user's folder.
    /// </summary>
    private static async Task<string> SyncTenantFolderAsync(TestKernel engine, string userId)
    {
        await engine.Get<ITenantSyncResource>().SyncAllTenantsAsync(CancellationToken.None);
        var tenant = await engine.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, t) => p.LoadTenantForUserAsync(userId, t));
        // The folder is asserted to exist here so that the callers' later false Directory.Exists
        // checks show it was removed, not that it was never made.
        string folder = tenant.GetFullPath();
        Assert.True(Directory.Exists(folder));
        return folder;
    }

    private static Task<UserData> LoadUserAsync(TestKernel engine, string userId)
    {
        // The tests take a null result as the sign of a user whose row has been removed.
        return engine.InvokeAsync<IUserPersistence, UserData>((p, t) => p.LoadUserAsync(userId, t));
    }
}
