using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.LocalSync;

/// <summary>
/// The context menu's refresh of a folder: the engine compares it with the server and brings in
/// what is missing.
/// </summary>
[Collection(EngineCollection.Name)]
public class RefreshTests(ServerFixture server)
{
    [Fact]
    public async Task RefreshingAFolderBringsInWhatTheServerGotSinceItWasListed()
    {
        using var sync = await LocalSyncSetup.StartAsync(server);
        string collection = await sync.CreateCollectionAsync("Refresh");
        string folder = sync.Open("TorneTor", "Refresh");
        await sync.UploadDocumentAsync(collection, "late.txt", "text");

        Assert.True(await sync.Get<IContextMenuResource>().PerformActionAsync(ContextMenuActionType.CmatRefresh, [folder], CancellationToken.None));

        Assert.True(File.Exists(Path.Combine(folder, "late.txt")));
        // The refresh clears the placeholder flag on the folder's children.
        RegistryEntry late = await sync.Get<IDbExecutor>().InvokeAsync<IRegistryPersistence, RegistryEntry>(
            (p, token) => p.LoadByFilePathAsync(DataPathUtils.GetInternalRelativePath(Path.Combine(folder, "late.txt")), token), CancellationToken.None);
        Assert.False(late.Status.HasFlag(RegistryStatus.IS_PLACEHOLDER));
    }
}
