using TorneTor.FileSystem.Local;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Service.FileSystem;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Upload;

/// <summary>
/// A local rename goes up: the consumer's rename endpoint (FileRenamedEndpoint -> MoveAction) marks
/// the entry renamed and the upload service renames it on the server. The watcher's events reach
/// the consumer only through placeholder identity reads (Kernel32, Windows only), so the test
/// hands the rename event to the consumer's endpoint as the buffer would. A folder moved into the
/// branch of a synced root from outside it stays available.
/// </summary>
[Collection(EngineCollection.Name)]
public class RenameTests(ServerFixture server)
{
    [Fact]
    public async Task AFolderRenamedLocallyIsRenamedOnTheServer()
    {
        // Collection names are unique in the server's tenant, which all tests share.
        string projects = "Projects " + Guid.NewGuid().ToString("N")[..8];
        using var fast = LocalSyncSetup.FastSyncServices();
        string folderId = null!;
        using var engine = await LocalSyncSetup.StartAsync(server, startServices: false, beforeStart: async sync =>
        {
            // Renaming a folder takes the manager's right on it (RightsResource): a collection
            // another user shares with the manager's right.
            string owner = await server.CreateUserAsync();
            string collectionId = await server.CreateCollectionAsync(owner, projects);
            folderId = await server.CreateFolderAsync(owner, "Plans", collectionId);
            await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{collectionId}?actor={owner}", new { Type = "user", Id = sync.UserId, Right = "manager" });
        });
        string plans = engine.Open("TorneTor", projects, "Plans");
        string drafts = Path.Combine(Path.GetDirectoryName(plans)!, "Drafts");
        await engine.StartUserServicesAsync();

        Directory.Move(plans, drafts);
        await engine.Get<IFileSystemEventConsumerService>().InvokeEndpointWithEventAsync(
            FileSystemEventType.RENAMED, FileSystemEvent.Rename(plans, drafts), CancellationToken.None);

        Assert.True(await Poll.UntilAsync(() =>
        {
            lock (server.Server.Store.Gate)
            {
                return server.Server.Store.Folders[folderId].Name == "Drafts";
            }
        }));
    }

    [Fact]
    public async Task AFolderMovedFromAnUnsyncedFolderIntoASyncedOneIsNotMarkedDeleted()
    {
        string projects = "Projects " + Guid.NewGuid().ToString("N")[..8];
        using var engine = await LocalSyncSetup.StartAsync(server, startServices: false, beforeStart: async sync =>
        {
            string owner = await server.CreateUserAsync();
            string collectionId = await server.CreateCollectionAsync(owner, projects);
            string oldId = await server.CreateFolderAsync(owner, "Old", collectionId);
            await server.CreateFolderAsync(owner, "Plans", collectionId, oldId);
            await server.CreateFolderAsync(owner, "Synced", collectionId);
            await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{collectionId}?actor={owner}", new { Type = "user", Id = sync.UserId, Right = "manager" });
        });
        string plans = engine.Open("TorneTor", projects, "Old", "Plans");
        string synced = engine.Open("TorneTor", projects, "Synced");
        var executor = engine.Get<IDbExecutor>();
        Task<RegistryEntry> LoadAsync(string path) => executor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
            (p, token) => p.LoadByFilePathAsync(DataPathUtils.GetInternalRelativePath(path), token), CancellationToken.None);
        // "Synced" is a synced root (IGNORED), the branch of "Old" is not.
        string syncedId = (await LoadAsync(synced)).Id;
        await executor.ExecuteAsync<IRegistryPersistence>((p, token) => p.UpdateStatusByIdAsync(syncedId, RegistryStatus.NONE, RegistryStatus.IGNORED, token), CancellationToken.None);
        string moved = Path.Combine(synced, "Plans");
        await engine.StartUserServicesAsync();

        Directory.Move(plans, moved);
        await engine.Get<IFileSystemEventConsumerService>().InvokeEndpointWithEventAsync(
            FileSystemEventType.RENAMED, FileSystemEvent.Rename(plans, moved), CancellationToken.None);

        RegistryEntry entry = await LoadAsync(moved);
        Assert.NotNull(entry);
        Assert.False(entry.Status.HasFlag(RegistryStatus.DELETED));
    }
}
