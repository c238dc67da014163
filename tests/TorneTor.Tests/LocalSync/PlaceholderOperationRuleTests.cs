using TorneTor.Notification;
using TorneTor.Resource.FolderOperation;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.LocalSync;

/// <summary>
/// The rules by which the engine allows or refuses moving, renaming and deleting placeholders
/// (PlaceholderOperationResource, asked by the delete and rename callbacks and the shell), on a
/// synced tree with an own document and another user's locked document in a shared collection.
/// </summary>
[Collection(EngineCollection.Name)]
public class PlaceholderOperationRuleTests(ServerFixture server)
{
    [Fact]
    public async Task OperationsAreAllowedOrRefusedByTypeOwnershipLockAndPlace()
    {
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collection = await sync.CreateCollectionAsync("Rules");
        await sync.UploadDocumentAsync(collection, "own.txt", "mine");
        string other = await server.CreateUserAsync();
        await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{collection}?actor={sync.UserId}", new { Type = "user", Id = other, Right = "editor" });
        string theirs = await sync.UploadDocumentAsync(collection, "theirs.txt", "their text", other);
        await server.CallAsync(HttpMethod.Post, $"/_test/as/{other}/documents/{theirs}/lock");

        string tenantDir = sync.Open("TorneTor");
        string collectionDir = sync.Open("TorneTor", "Rules");
        string own = sync.Open("TorneTor", "Rules", "own.txt");
        string theirsPath = sync.Open("TorneTor", "Rules", "theirs.txt");

        var toasts = new List<IToastSettings>();
        Notifications.ShowToast = toasts.Add;
        var operations = sync.Get<IPlaceholderOperationResource>();
        async Task<PlaceholderOperationTestResult> TestAsync(PlaceholderOperation operation, string source, string? destination = null)
        {
            var result = await operations.TestOperationAsync(new PlaceholderOperationTestArgs(operation, source, destination, null), CancellationToken.None);
            operations.NotifyUserOfOperationResult(operation, result, source);
            return result;
        }

        Assert.Equal(PlaceholderOperationTestResult.PorFailUnknown, await TestAsync(PlaceholderOperation.PopNone, own));
        Assert.Equal(PlaceholderOperationTestResult.PorFailUnknown, await TestAsync(PlaceholderOperation.PopRename, own, ""));
        Assert.Equal(PlaceholderOperationTestResult.PorOk, await TestAsync(PlaceholderOperation.PopDelete, own));
        Assert.Equal(PlaceholderOperationTestResult.PorFailTenant, await TestAsync(PlaceholderOperation.PopDelete, tenantDir));
        Assert.Equal(PlaceholderOperationTestResult.PorFailMoveCollection, await TestAsync(PlaceholderOperation.PopMove, collectionDir, Path.Combine(collectionDir + "2", "Rules")));
        Assert.Equal(PlaceholderOperationTestResult.PorFailMoveToRoot, await TestAsync(PlaceholderOperation.PopMove, own, Path.Combine(sync.SyncDir, "own.txt")));
        Assert.Equal(PlaceholderOperationTestResult.PorFailTenant, await TestAsync(PlaceholderOperation.PopMove, own, Path.Combine(tenantDir, "own.txt")));
        Assert.Equal(PlaceholderOperationTestResult.PorFailLocked, await TestAsync(PlaceholderOperation.PopRename, theirsPath, Path.Combine(collectionDir, "mine now.txt")));
        Assert.Equal(PlaceholderOperationTestResult.PorFailUnowned, await TestAsync(PlaceholderOperation.PopDelete, theirsPath));

        // Each refused delete, move and rename is told to the user; allowed and unknown operations are not.
        Assert.Equal(6, toasts.Count);
    }
}
