using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Resource.Tenants;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Service.Sync;
using TorneTor.Resource.Persistence;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Utils;

namespace TorneTor.Tests.Support;

/// <summary>
/// A signed-in engine of the engine's modules alone (no Cloud Filter connection, no services
/// started): a sync folder of the test, a user's collection in the registry and database look-ups.
/// <see cref="LocalSyncSetup"/> starts the sync as the program does.
/// </summary>
public static class AccountSync
{
    /// <summary>
    /// As the sync-folder selection does: the folder "Sync" in the test's data folder becomes the
    /// sync directory (TestKernel.Dispose resets it).
    /// </summary>
    public static string UseSyncDirectory(this TestKernel engine)
    {
        DataPathUtils.SyncBaseDir = Path.Combine(engine.DataDirectory, "Sync");
        Directory.CreateDirectory(DataPathUtils.SyncBaseDir);
        return DataPathUtils.SyncBaseDir;
    }

    /// <summary>
    /// As an administrator does (OverrideBaseDirPath): the folder "Sync" in the test's data folder
    /// is the sync directory, not created.
    /// </summary>
    public static string SetSyncDirectoryByPolicy(this TestKernel engine)
    {
        string syncDir = Path.Combine(engine.DataDirectory, "Sync");
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_OVERRIDE_BASE_DIR_PATH, syncDir);
        DataPathUtils.Load();
        return syncDir;
    }

    /// <summary>
    /// A new database with a signed-in e-mail (<see cref="SignIn.SignInAsync(TestKernel, string?)"/>)
    /// in a sync directory of the test.
    /// </summary>
    public static async Task<OAuthInfo> StartSignedInAsync(this TestKernel engine, string? email = null)
    {
        engine.UseSyncDirectory();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        return await engine.SignInAsync(email);
    }

    /// <summary>
    /// The user's collection, in the registry and in the sync folder as the listing of its tenant
    /// folder leaves it (the tenant folders are made first); the timeline so far is what that
    /// listing already holds. Returns the collection's entry.
    /// </summary>
    public static async Task<RegistryEntry> SyncCollectionAsync(this TestKernel engine, string userId, string collectionId)
    {
        await engine.Get<ITenantSyncResource>().SyncAllTenantsAsync(CancellationToken.None);
        var collection = await engine.Get<ICollectionRestClient>().GetCollectionAsync(userId, collectionId, CancellationToken.None);
        var entry = await engine.Get<IDbExecutor>().InvokeAsync<IRegistryPersistence, IUserGroupPersistence, RegistryEntry>(async (registry, groups, token) =>
        {
            var tenant = await registry.LoadTenantForUserAsync(userId, token);
            return await engine.Get<IRegistryPersistenceResource>().CreateCollectionEntryAsync(registry, groups, collection, tenant, token);
        }, CancellationToken.None);
        engine.Get<IPlaceholderResource>().CreatePlaceholderForEntry(entry);
        await engine.DropTimelineSoFarAsync();
        return entry;
    }

    /// <summary>
    /// Polls the timeline and drops what it holds, so that only what a test does next is applied.
    /// </summary>
    public static async Task DropTimelineSoFarAsync(this TestKernel engine)
    {
        await ((TimelineSyncService)engine.Get<ITimelineSyncService>()).TestRunDirectAsync(CancellationToken.None);
        await engine.Get<IDbExecutor>().ExecuteAsync<ITimelinePersistence>((p, t) => p.DeleteAllAsync(t), CancellationToken.None);
    }

    public static Task<T> InvokeAsync<TPersistence, T>(this TestKernel engine, Func<TPersistence, CancellationToken, Task<T>> call)
        where TPersistence : TorneTor.Persistence.ISQLitePersistence
    {
        return engine.Get<IDbExecutor>().InvokeAsync<TPersistence, T>((p, token) => call(p, token), CancellationToken.None);
    }
}
