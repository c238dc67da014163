using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Upload;

/// <summary>
/// A local change the server does not take is reverted by the upload service
/// (UploadService -> the endpoint's revert resource). The watcher's events reach the registry only
/// through placeholder identity reads (Kernel32, Windows only), so the test starts where the
/// consumer leaves the change: a registry entry marked as created locally.
/// </summary>
[Collection(EngineCollection.Name)]
public class RevertTests(ServerFixture server)
{
    /// <summary>
    /// A creation absorbs a later rename of the same entry (the upload service's change-type
    /// merging), so the entry still goes to the creation's endpoint.
    /// </summary>
    [Theory]
    [InlineData(RegistryChangeType.Create)]
    [InlineData(RegistryChangeType.Create | RegistryChangeType.Rename)]
    public async Task AFolderCreatedLocallyIsMarkedAsFailedToCreateAsTheServerCannotCreateFolders(RegistryChangeType changes)
    {
        // Collection names are unique in the server's tenant, which all tests share.
        string projects = "Projects " + Guid.NewGuid().ToString("N")[..8];
        using var fast = LocalSyncSetup.FastSyncServices();
        using var engine = await LocalSyncSetup.StartAsync(server, startServices: false, beforeStart: sync => sync.CreateCollectionAsync(projects));
        string folder = Path.Combine(engine.Open("TorneTor", projects), "New folder");
        Directory.CreateDirectory(folder);
        string entryId = await StoreLocalCreationAsync(engine, folder, changes);

        await engine.StartUserServicesAsync();

        RegistryEntry entry = null!;
        Assert.True(await Poll.UntilAsync(async () =>
        {
            entry = await LoadAsync(engine, entryId);
            return entry.ChangeType == RegistryChangeType.NONE;
        }));
        Assert.True(entry.Status.HasFlag(RegistryStatus.ScheduledCreateFailure));
        lock (server.Server.Store.Gate)
        {
            Assert.DoesNotContain(server.Server.Store.Folders.Values, o => o.Name == "New folder");
        }
    }

    /// <summary>
    /// The registry entry the consumer's FileCreatedEndpoint stores for a new local folder, with
    /// the changes the consumer's later events added.
    /// </summary>
    private static Task<string> StoreLocalCreationAsync(LocalSyncSetup engine, string folder, RegistryChangeType changes)
    {
        return engine.Get<IDbExecutor>().InvokeAsync<IRegistryPersistence, string>(async (p, token) =>
        {
            string path = DataPathUtils.GetInternalRelativePath(folder);
            RegistryEntry parent = await p.LoadByFilePathAsync(Path.GetDirectoryName(path)!, token);
            RegistryEntry entry = RegistryEntry.CreatedNewLocalFolder(path, parent);
            entry.ChangeType = changes;
            await p.StoreRegistryAsync(entry, token);
            return entry.Id;
        }, CancellationToken.None);
    }

    private static Task<RegistryEntry> LoadAsync(LocalSyncSetup engine, string entryId)
    {
        return engine.Get<IDbExecutor>().InvokeAsync<IRegistryPersistence, RegistryEntry>(
            (p, token) => p.LoadByIdAsync(entryId, token), CancellationToken.None);
    }
}
