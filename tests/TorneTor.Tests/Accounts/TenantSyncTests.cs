/*
 * Drives the engine's tenant and user syncing against the shared fixture server. Each test first
 * builds server state through the server's /_test routes, such as tenants, users, settings, groups
 * and roles. It then starts a TestKernel signed in to one or more accounts, runs one sync step
 * directly and reads the stored results back through the persistence interfaces. The order
 * matters: server state is set before the kernel starts, or before the sync call that has to pick
 * it up. Names and emails get random parts so tests sharing one server stay apart.
 */
using System.Text.Json;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Resource.Groups;
using TorneTor.Resource.Tenants;
using TorneTor.Rest.Clients.User;
using TorneTor.Service.User;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Accounts;

/// <summary>
/// A signed-in account's tenant at start: its folder in the sync folder, its tenant row, the
/// account's settings and groups, and the account's role and status kept by the status check.
/// </summary>
[Collection(EngineCollection.Name)]
public class TenantSyncTests(ServerFixture server)
{
    [Fact]
    public async Task TheSignedInAccountsTenantBecomesAFolderWithItsSettingsAndGroupsStored()
    {
        // Format "N" gives 32 hex digits without dashes and the range keeps the first eight, so
        // the name reads like "Tenant 3f2a9c1b"; the same name is expected as the folder name
        // below.
        string tenantName = "Tenant " + Guid.NewGuid().ToString("N")[..8];
        string tenantId = (await server.CallAsync(HttpMethod.Post, "/_test/tenants", new { Name = tenantName })).GetProperty("id").GetString()!;
        string email = $"tenant-{Guid.NewGuid():N}@example.test";
        string userId = (await server.CallAsync(HttpMethod.Post, "/_test/users", new { Email = email, TenantId = tenantId })).GetProperty("id").GetString()!;
        // Set to false before sign-in; the assertion on the stored user settings expects this
        // false after the tenant sync.
        await server.CallAsync(HttpMethod.Put, $"/_test/tenants/{tenantId}/settings/document-deletion", new { Enabled = false });
        string groupId = (await server.CallAsync(HttpMethod.Post, $"/_test/groups?actor={userId}", new { Name = "Team" })).GetProperty("id").GetString()!;
        // The actor query names the user the server acts for; here the user adds itself to the
        // group it just created.
        await server.CallAsync(HttpMethod.Put, $"/_test/groups/{groupId}/members/{userId}?actor={userId}");
        using var engine = new TestKernel();
        await engine.StartSignedInAsync(email);

        // Awaited directly, so every assertion below runs after the tenant sync has finished.
        await engine.Get<ITenantSyncResource>().SyncAllTenantsAsync(CancellationToken.None);

        // Each read hands a lambda to the kernel's InvokeAsync, which supplies the named
        // persistence interface and a token and returns the lambda's result.
        var entry = await engine.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, t) => p.LoadTenantForUserAsync(userId, t));
        var tenant = await engine.InvokeAsync<ITenantPersistence, Tenant>((p, t) => p.LoadAsync(tenantId, t));
        var user = await engine.InvokeAsync<IUserPersistence, UserData>((p, t) => p.LoadUserAsync(userId, t));
        // The tenant folder sits directly under the sync base directory and takes the tenant's
        // name; the next line checks that it also exists on disk.
        Assert.Equal(Path.Combine(DataPathUtils.SyncBaseDir, tenantName), entry.GetFullPath());
        Assert.True(Directory.Exists(entry.GetFullPath()));
        Assert.True(entry.Status.HasFlag(RegistryStatus.PLACEHOLDER_IN_SYNC));
        Assert.Equal(tenantName, tenant.Name);
        Assert.True(user.Syncing);
        // Expected false because of the server setting made before sign-in.
        Assert.False(await engine.InvokeAsync<IUserSettingsPersistence, bool>((p, t) => p.GetAsync("document-deletion", userId, t)));
        Assert.Contains(groupId, await engine.InvokeAsync<IUserGroupPersistence, IEnumerable<string>>((p, t) => p.GetGroupsForUserAsync(userId, t)));
    }

    [Fact]
    public async Task AGroupOfTwoSignedInAccountsKeepsBothMembersAcrossTenantSyncsAndLosesOnlyTheOneThatLeaves()
    {
        // Each account gets its own freshly created tenant, so the group joins users of two
        // different tenants.
        string[] emails = [$"first-{Guid.NewGuid():N}@example.test", $"second-{Guid.NewGuid():N}@example.test"];
        string[] userIds = new string[emails.Length];
        for (int i = 0; i < emails.Length; i++)
        {
            string tenantId = (await server.CallAsync(HttpMethod.Post, "/_test/tenants", new { Name = "Tenant " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;
            userIds[i] = (await server.CallAsync(HttpMethod.Post, "/_test/users", new { Email = emails[i], TenantId = tenantId })).GetProperty("id").GetString()!;
        }
        // The first account creates the group and adds both members, itself included.
        string groupId = (await server.CallAsync(HttpMethod.Post, $"/_test/groups?actor={userIds[0]}", new { Name = "Team" })).GetProperty("id").GetString()!;
        foreach (string userId in userIds)
        {
            await server.CallAsync(HttpMethod.Put, $"/_test/groups/{groupId}/members/{userId}?actor={userIds[0]}");
        }
        using var engine = new TestKernel();
        await engine.StartSignedInAsync(emails[0]);
        // Both accounts are signed in on the same kernel before either sync runs.
        await engine.SignInAsync(emails[1]);

        // The second sync stores the group and memberships that the first one stored already.
        await engine.Get<ITenantSyncResource>().SyncAllTenantsAsync(CancellationToken.None);
        await engine.Get<ITenantSyncResource>().SyncAllTenantsAsync(CancellationToken.None);

        foreach (string userId in userIds)
        {
            Assert.Contains(groupId, await engine.InvokeAsync<IUserGroupPersistence, IEnumerable<string>>((p, t) => p.GetGroupsForUserAsync(userId, t)));
        }

        // One member leaving the group takes only that member's row.
        await server.CallAsync(HttpMethod.Delete, $"/_test/groups/{groupId}/members/{userIds[1]}?actor={userIds[0]}");
        // Passed by hand with the removed user first and the group second, matching the server
        // delete just above.
        await engine.Get<IUserGroupSyncResource>().UserRemovedFromGroupAsync(userIds[1], groupId, CancellationToken.None);
        Assert.DoesNotContain(groupId, await engine.InvokeAsync<IUserGroupPersistence, IEnumerable<string>>((p, t) => p.GetGroupsForUserAsync(userIds[1], t)));
        // The remaining member must keep the same group after the other one's row is gone.
        Assert.Contains(groupId, await engine.InvokeAsync<IUserGroupPersistence, IEnumerable<string>>((p, t) => p.GetGroupsForUserAsync(userIds[0], t)));
    }

    [Fact]
    public async Task ARoleChangedOnTheServerReachesTheStoredAccountAtTheNextStatusCheck()
    {
        const string role = "admin";
        using var engine = new TestKernel();
        // Without an email the kernel signs in an account of its own and returns its tokens, whose
        // UserId addresses that user on the server.
        var tokens = await engine.StartSignedInAsync();
        await server.CallAsync(HttpMethod.Put, $"/_test/users/{tokens.UserId}", new { Role = role });

        // Runs one pass of the status check directly instead of waiting for the service.
        await engine.Get<UserSyncService>().TestRunDirectAsync(CancellationToken.None);

        var user = await engine.InvokeAsync<IUserPersistence, UserData>((p, t) => p.LoadUserAsync(tokens.UserId, t));
        Assert.Equal(role, user.Role);
        // Only the role was changed on the server; the status read back is still "active".
        Assert.Equal("active", user.Status);
    }
}
