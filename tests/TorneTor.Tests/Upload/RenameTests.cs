using TorneTor.FileSystem.Local;
using TorneTor.Service.FileSystem;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Upload;

/// <summary>
/// A local rename goes up: the consumer's rename endpoint (FileRenamedEndpoint -> MoveAction) marks
/// the entry renamed and the upload service renames it on the server. The watcher's events reach
/// the consumer only through placeholder identity reads (Kernel32, Windows only), so the test
/// hands the rename event to the consumer's endpoint as the buffer would.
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
}
