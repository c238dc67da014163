/*
 * Tests the hidden-location resource in three ways: applying a visibility tree to a synced
 * collection, refreshing a hidden folder after the server moved and then deleted it, and
 * converting a check-mark tree into entries without the database. InitializeAsync signs in a fresh
 * engine and reads the user's tenant id from the server's store. That tenant id is the root of
 * every hidden path. Node builds the trees the tests hand over, and HiddenAsync reads every row of
 * the hidden-location table.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Location;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Services;

/// <summary>
/// Location visibility (IHiddenLocationResource): applying the visibility tab's changes (with the
/// sync suspended through the COM dispatcher, a host seam), how the tab's check marks become hidden
/// locations and how a hidden folder that moved on the server keeps its place in the hidden list.
/// </summary>
[Collection(EngineCollection.Name)]
public sealed class HiddenLocationTests(ServerFixture server) : IAsyncLifetime
{
    private readonly TestKernel _engine = new();
    private string _userId = null!;
    private string _tenantId = null!;

    public async Task InitializeAsync()
    {
        _userId = (await _engine.StartSignedInAsync()).UserId;
        // Users is read under the store's Gate lock and is keyed by user id.
        lock (server.Server.Store.Gate)
        {
            _tenantId = server.Server.Store.Users[_userId].TenantId;
        }
    }

    public Task DisposeAsync()
    {
        _engine.Dispose();
        return Task.CompletedTask;
    }

    private LocationStateChange Node(string id, RegistryType type, bool? isChecked, bool wasChanged, params LocationStateChange[] children)
        => new(id, _userId, type, isChecked, wasChanged, children, "name of " + id);

    private Task<IEnumerable<HiddenLocationEntry>> HiddenAsync()
        => _engine.Get<IDbExecutor>().InvokeAsync((IHiddenLocationPersistence p, CancellationToken token) => p.GetAllAsync(token), CancellationToken.None);

    [Fact]
    public async Task HidingACollectionInTheVisibilityTabRemovesItLocallyAndKeepsItHidden()
    {
        string collection = await server.CreateCollectionAsync(_userId, "Hidden-" + Guid.NewGuid().ToString("N")[..8]);
        RegistryEntry entry = await _engine.SyncCollectionAsync(_userId, collection);
        Assert.True(Directory.Exists(entry.GetFullPath()));

        bool applied = await _engine.Get<IHiddenLocationResource>().ApplyVisibilityChangesAsync(
            [Node(_tenantId, RegistryType.TENANT, null, false, Node(collection, RegistryType.Collection, false, true))], CancellationToken.None);

        Assert.True(applied);
        // Hiding deletes the synced folder on disk and the collection's registry entry.
        Assert.False(Directory.Exists(entry.GetFullPath()));
        Assert.Null(await _engine.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, t) => p.LoadCollectionByBackendIdAsync(collection, t)));
        // The hidden entry keeps the path of its parent, the tenant.
        Assert.Equal([(collection, $"/{_tenantId}")], (await HiddenAsync()).Select(o => (o.BackendId, o.Path)));
    }

    [Fact]
    public async Task AHiddenFolderMovedOnTheServerIsKeptHiddenAtItsNewPlace()
    {
        string collection = await server.CreateCollectionAsync(_userId, "Moves-" + Guid.NewGuid().ToString("N")[..8]);
        string from = await server.CreateFolderAsync(_userId, "from", collection);
        string to = await server.CreateFolderAsync(_userId, "to", collection);
        string moved = await server.CreateFolderAsync(_userId, "moved", collection, from);
        string below = await server.CreateFolderAsync(_userId, "below", collection, moved);
        var executor = _engine.Get<IDbExecutor>();
        // The tenant as the tenant sync keeps it, the folders as hiding them left them.
        await executor.ExecuteAsync((IRegistryPersistence p, CancellationToken token) => p.InsertEntryAsync(
            new RegistryEntry { UserId = _userId, BackendId = _tenantId, FileName = "TorneTor", FilePath = "TorneTor", FileType = RegistryType.TENANT }, token), CancellationToken.None);
        // Both folders are stored as hidden below "from"; the path of "below" passes through
        // "moved".
        await executor.ExecuteAsync((IHiddenLocationPersistence p, CancellationToken token) => p.AddHiddenAsync(
        [
            new HiddenLocationEntry(_userId, moved, RegistryType.Folder, "moved", $"/{_tenantId}/{collection}/{from}") { IsHidden = true },
            new HiddenLocationEntry(_userId, below, RegistryType.Folder, "below", $"/{_tenantId}/{collection}/{from}/{moved}") { IsHidden = true }
        ], token), CancellationToken.None);
        // A test endpoint moves "moved" from "from" to "to" on the server.
        await server.CallAsync(HttpMethod.Put, $"/_test/folders/{moved}/parent?actor={_userId}", new { Parent = to });

        // Refreshing recomputes the path of "moved" and carries the path of "below" along with it.
        await _engine.Get<IHiddenLocationResource>().RefreshFolderAsync(_userId, moved, CancellationToken.None);

        Assert.Equal(
            [(moved, $"/{_tenantId}/{collection}/{to}"), (below, $"/{_tenantId}/{collection}/{to}/{moved}")],
            (await HiddenAsync()).Select(o => (o.BackendId, o.Path)).OrderBy(o => o.Path.Length));

        // Once the folder is gone from the server, it and what was hidden below it are no longer hidden.
        await server.CallAsync(HttpMethod.Delete, $"/_test/as/{_userId}/folders/{moved}");
        await _engine.Get<IHiddenLocationResource>().RefreshFolderAsync(_userId, moved, CancellationToken.None);
        Assert.Empty(await HiddenAsync());
    }

    [Fact]
    public void OnlyChangedCheckMarksCountAndAChangedLocationCoversItsSubtree()
    {
        // The cast to the concrete class reaches ConvertToLocationEntryList, which the interface
        // does not offer.
        var locations = (HiddenLocationResource)_engine.Get<IHiddenLocationResource>();

        var entries = locations.ConvertToLocationEntryList(
        [
            Node(_tenantId, RegistryType.TENANT, null, false,
                Node("kept", RegistryType.Collection, true, false),
                Node("unselected", RegistryType.Collection, null, true),
                Node("hidden", RegistryType.Collection, false, true, Node("inside", RegistryType.Folder, false, true)),
                Node("shown", RegistryType.Collection, true, true),
                Node("parent", RegistryType.Collection, null, false, Node("child", RegistryType.Folder, false, false))),
            Node("other-tenant", RegistryType.TENANT, false, true, Node("its-collection", RegistryType.Collection, false, true))
        ]);

        // Traced from the tree: "kept" (checked, unchanged) and "unselected" (no mark, changed)
        // give no entry. "inside" gives none below the changed "hidden", and "shown" gives an
        // entry that is not hidden. "child", unchanged below the unmarked "parent", still appears
        // as hidden. The second tenant has the empty path, and its collection has the path
        // /other-tenant.
        Assert.Equal(
        [
            ("hidden", $"/{_tenantId}", true), ("shown", $"/{_tenantId}", false), ("child", $"/{_tenantId}/parent", true),
            ("other-tenant", "", true), ("its-collection", "/other-tenant", true)
        ], entries.Select(o => (o.BackendId, o.Path, o.IsHidden)));
    }
}
