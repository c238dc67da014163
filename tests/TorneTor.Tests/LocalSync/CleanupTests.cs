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
        using var sync = await LocalSyncSetup.StartAsync(server, beforeStart: syncDir =>
        {
            obsolete = FileNameUtils.GetObsoletePath(Path.Combine(syncDir, "Old tenant"));
            users = Path.Combine(syncDir, "Notes.deleted");
            Directory.CreateDirectory(Path.Combine(obsolete, "Collection"));
            File.WriteAllText(Path.Combine(obsolete, "Collection", "a.txt"), "left behind");
            Directory.CreateDirectory(users);
        });

        Assert.True(await LocalSyncSetup.EventuallyAsync(() => Task.FromResult(!Directory.Exists(obsolete))));
        Assert.True(Directory.Exists(users));
    }
}
