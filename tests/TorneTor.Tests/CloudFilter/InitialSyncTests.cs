using TorneTor.Tests.Support;

namespace TorneTor.Tests.CloudFilter;

/// <summary>
/// The initial sync at start (InitialSyncResource) finds what was deleted locally while the program
/// was not running and re-creates it from the server (LocalFileCrawlerResource, FolderRevertDeleteResource).
/// </summary>
[Collection(EngineCollection.Name)]
public class InitialSyncTests(ServerFixture server)
{
    [Fact]
    public async Task AFolderDeletedWhileTheProgramWasStoppedIsRecreatedAtTheNextStart()
    {
        // Collection names are unique in the server's tenant, which all tests share.
        string projects = "Projects " + Guid.NewGuid().ToString("N")[..8];
        using var engine = await LocalSyncSetup.StartAsync(server, startServices: false, beforeStart: async sync =>
            await server.CreateFolderAsync(sync.UserId, "Plans", await sync.CreateCollectionAsync(projects)));
        string plans = engine.Open("TorneTor", projects, "Plans");
        Assert.True(Directory.Exists(plans));

        await engine.RestartAsync(() => Directory.Delete(plans));

        Assert.True(Directory.Exists(plans));
    }
}
