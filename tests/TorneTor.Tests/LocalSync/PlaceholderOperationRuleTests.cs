/*
 * Checks, case by case, which placeholder operations the engine refuses and for what reason, on a
 * tree built on the shared fixture server. The tenant's unarchiving setting is switched off only
 * around the engine start, because it is read at sign-in, and is then restored for the other
 * tests. Each operation goes through a local helper that first tests it and then reports the
 * result as the shell callers would, so the toasts collected along the way count the refusals.
 * Near the end, one changed user setting shows the same operation getting a different refusal.
 */
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.User;
using TorneTor.Resource.FolderOperation;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.LocalSync;

/// <summary>
/// The rules by which the engine allows or refuses moving, renaming and deleting placeholders
/// (PlaceholderOperationResource, asked by the delete and rename callbacks and the shell), on a
/// synced tree with an own document, another user's locked document in a shared collection and a
/// document and another user's folder of an archived collection.
/// </summary>
[Collection(EngineCollection.Name)]
public class PlaceholderOperationRuleTests(ServerFixture server)
{
    [Fact]
    public async Task OperationsAreAllowedOrRefusedByTypeOwnershipLockArchivingAndPlace()
    {
        // Users of the tenant may not change archived documents (its "unarchiving" setting, read at sign-in).
        TorneTor.Server.Tenant tenant;
        // The fixture's store is shared by the collection's tests, so every read or change of it
        // here holds Store.Gate.
        lock (server.Server.Store.Gate)
        {
            var store = server.Server.Store;
            // Takes the tenant with the default name, or adds it when the store has none yet, so
            // the setting always has a tenant to land on.
            tenant = store.Tenants.Values.FirstOrDefault(o => o.Name == store.Options.DefaultTenantName) ?? store.AddTenant(store.Options.DefaultTenantName);
            tenant.Settings["unarchiving"] = false;
        }
        LocalSyncSetup sync;
        try
        {
            // The engine starts with startServices: false; this test only questions the operation
            // resource and never starts the services.
            sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        }
        finally
        {
            lock (server.Server.Store.Gate)
            {
                // Restored in finally, so later tests on the shared server do not inherit the off
                // value even when the start throws.
                tenant.Settings["unarchiving"] = true;
            }
        }
        // Declared after the try because sync is only assigned inside it; from here, disposal
        // covers the rest of the test.
        using var _ = sync;
        string collection = await sync.CreateCollectionAsync("Rules");
        await sync.UploadDocumentAsync(collection, "own.txt", "mine");
        string other = await server.CreateUserAsync();
        // The other user gets editor rights on "Rules", and the next line uploads a document in
        // that user's name.
        await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{collection}?actor={sync.UserId}", new { Type = "user", Id = other, Right = "editor" });
        string theirs = await sync.UploadDocumentAsync(collection, "theirs.txt", "their text", other);
        // The other user locks that document through the /_test/as route, acting as that user.
        await server.CallAsync(HttpMethod.Post, $"/_test/as/{other}/documents/{theirs}/lock");
        string archive = await sync.CreateCollectionAsync("Archive");
        await sync.UploadDocumentAsync(archive, "old.txt", "kept");
        // In "Archive" the other user also gets editor rights and creates the folder "Theirs"; the
        // collection is archived last, after its content exists.
        await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{archive}?actor={sync.UserId}", new { Type = "user", Id = other, Right = "editor" });
        await server.CreateFolderAsync(other, "Theirs", archive);
        await server.CallAsync(HttpMethod.Put, $"/_test/collections/{archive}?actor={sync.UserId}", new { Archived = true });

        // Local paths of the tree: the tenant folder "TorneTor", then the collection, then a
        // document or folder.
        string tenantDir = sync.Open("TorneTor");
        string collectionDir = sync.Open("TorneTor", "Rules");
        string own = sync.Open("TorneTor", "Rules", "own.txt");
        string theirsPath = sync.Open("TorneTor", "Rules", "theirs.txt");
        string archived = sync.Open("TorneTor", "Archive", "old.txt");
        string theirFolder = sync.Open("TorneTor", "Archive", "Theirs");

        var toasts = new List<IToastSettings>();
        // The toast hook is replaced by a list so the refusals can be counted at the end.
        Notifications.ShowToast = toasts.Add;
        var operations = sync.Get<IPlaceholderOperationResource>();
        // Tests the operation first and then passes its result to NotifyUserOfOperationResult, in
        // that order, so each call may add one toast.
        async Task<PlaceholderOperationTestResult> TestAsync(PlaceholderOperation operation, string source, string? destination = null)
        {
            var result = await operations.TestOperationAsync(new PlaceholderOperationTestArgs(operation, source, destination, null), CancellationToken.None);
            operations.NotifyUserOfOperationResult(operation, result, source);
            return result;
        }

        // No operation at all, and a rename with an empty destination, both come back as unknown
        // rather than as a refusal.
        Assert.Equal(PlaceholderOperationTestResult.PorFailUnknown, await TestAsync(PlaceholderOperation.PopNone, own));
        Assert.Equal(PlaceholderOperationTestResult.PorFailUnknown, await TestAsync(PlaceholderOperation.PopRename, own, ""));
        // Deleting one's own document in a normal collection is allowed.
        Assert.Equal(PlaceholderOperationTestResult.PorOk, await TestAsync(PlaceholderOperation.PopDelete, own));
        Assert.Equal(PlaceholderOperationTestResult.PorFailTenant, await TestAsync(PlaceholderOperation.PopDelete, tenantDir));
        // Moving a collection is refused; the destination is built from ".../TorneTor/Rules" as
        // ".../TorneTor/Rules2/Rules".
        Assert.Equal(PlaceholderOperationTestResult.PorFailMoveCollection, await TestAsync(PlaceholderOperation.PopMove, collectionDir, Path.Combine(collectionDir + "2", "Rules")));
        // A document may go neither into the sync folder itself nor directly into the tenant
        // folder, and the two cases give different reasons.
        Assert.Equal(PlaceholderOperationTestResult.PorFailMoveToRoot, await TestAsync(PlaceholderOperation.PopMove, own, Path.Combine(sync.SyncDir, "own.txt")));
        Assert.Equal(PlaceholderOperationTestResult.PorFailTenant, await TestAsync(PlaceholderOperation.PopMove, own, Path.Combine(tenantDir, "own.txt")));
        // For the other user's locked document, a rename reports the lock, while a delete of the
        // same document reports the missing ownership.
        Assert.Equal(PlaceholderOperationTestResult.PorFailLocked, await TestAsync(PlaceholderOperation.PopRename, theirsPath, Path.Combine(collectionDir, "mine now.txt")));
        Assert.Equal(PlaceholderOperationTestResult.PorFailUnowned, await TestAsync(PlaceholderOperation.PopDelete, theirsPath));
        // The document and the other user's folder in the archived collection are both refused as
        // archived while unarchiving is off.
        Assert.Equal(PlaceholderOperationTestResult.PorFailArchived, await TestAsync(PlaceholderOperation.PopDelete, archived));
        Assert.Equal(PlaceholderOperationTestResult.PorFailArchived, await TestAsync(PlaceholderOperation.PopRename, archived, Path.Combine(Path.GetDirectoryName(archived)!, "new.txt")));
        Assert.Equal(PlaceholderOperationTestResult.PorFailArchived, await TestAsync(PlaceholderOperation.PopDelete, theirFolder));
        // In unarchiving mode, archiving no longer blocks deleting another user's folder; its rights decide.
        await sync.Get<IDbExecutor>().ExecuteAsync<IUserSettingsPersistence>((p, token) => p.InsertOrUpdate("unarchiving", sync.UserId, true, token), CancellationToken.None);
        // The setting is written to the local user settings store, and the same delete now fails
        // on rights. Counting from the tenant delete on gives nine refusals before this change and
        // one after it, which makes the ten toasts expected next.
        Assert.Equal(PlaceholderOperationTestResult.PorFailInsufficientRights, await TestAsync(PlaceholderOperation.PopDelete, theirFolder));

        // Each refused delete, move and rename is told to the user; allowed and unknown operations are not.
        Assert.Equal(10, toasts.Count);
    }
}
