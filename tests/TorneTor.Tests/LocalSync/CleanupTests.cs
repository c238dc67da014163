using TorneTor.FileSystem.Util;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.LocalSync;

/// <summary>
/// At start the engine queues the folders an earlier run renamed away for deletion ("*.$xxxxxxxx.deleted")
/// and its cleanup service deletes them.
/// </summary>
[Collection(EngineCollection.Name)]
public class CleanupTests(ServerFixture server)
{
    [Fact]
    public async Task TheStartDeletesObsoleteFoldersAndKeepsAUsersFolderNamedLikeThem()
    {
        string obsolete = null!, users = null!;
        using var sync = await LocalSyncSetup.StartAsync(server, beforeStart: sync =>
        {
            obsolete = FileNameUtils.GetObsoletePath(Path.Combine(sync.SyncDir, "Old tenant"));
            users = Path.Combine(sync.SyncDir, "Notes.deleted");
            Directory.CreateDirectory(Path.Combine(obsolete, "Collection"));
            File.WriteAllText(Path.Combine(obsolete, "Collection", "a.txt"), "left behind");
            Directory.CreateDirectory(users);
            return Task.CompletedTask;
        });

        Assert.True(await Poll.UntilAsync(() => !Directory.Exists(obsolete)));
        Assert.True(Directory.Exists(users));
    }
}
