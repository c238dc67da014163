/*
 * Runs the search resource against the fixture server in document and location mode, and once with
 * the server unreachable. Each test signs in a fresh engine and creates uniquely tagged
 * collections, folders and documents on the server. It then searches with SearchParams that carry
 * the user, the text, an optional scope entry, a page size in the fifth argument, an order and a
 * mode. Results are checked for ids, names, types, hit count and whether a hit exists locally.
 */
using TorneTor.Model.Document;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Search;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Services;

/// <summary>
/// The search window's search (ISearchResource) against the server stand-in.
/// </summary>
[Collection(EngineCollection.Name)]
public class SearchTests(ServerFixture server)
{
    /// <summary>
    /// The engine is returned undisposed; the caller owns it.
    /// </summary>
    private static async Task<(TestKernel Engine, string UserId)> SignedInEngineAsync()
    {
        var engine = new TestKernel();
        return (engine, (await engine.StartSignedInAsync()).UserId);
    }

    [Fact]
    public async Task ADocumentMadeOnTheServerIsFoundThoughItIsNotSyncedYet()
    {
        var (engine, userId) = await SignedInEngineAsync();
        using var _ = engine;
        // A random tag of 8 hex characters keeps names apart from other tests' data on the shared
        // server.
        string collection = await server.CreateCollectionAsync(userId, "Search-" + Guid.NewGuid().ToString("N")[..8]);
        string document = await server.CreateDocumentAsync(userId, collection, "Quarterly report 7731.pdf");

        var results = await engine.Get<ISearchResource>().SearchAsync(
            new SearchParams(userId, "report 7731", null, 0, 20, SearchOrder.NAME_ASC, SearchMode.DOCUMENTS), CancellationToken.None);

        Assert.True(results.Succeeded);
        var hit = Assert.Single(results.Entries);
        Assert.Equal(document, hit.Id);
        Assert.Equal(1, results.Hits);
        Assert.Equal(RegistryType.Document, hit.FileType);
        // Nothing was synced, so the hit is not local.
        Assert.False(hit.ExistsLocally);
        Assert.Equal([collection], hit.Collections);
    }

    [Fact]
    public async Task ACollectionScopeNarrowsTheDocumentSearchAndTheOrderComesFromTheServer()
    {
        var (engine, userId) = await SignedInEngineAsync();
        using var _ = engine;
        string tag = Guid.NewGuid().ToString("N")[..8];
        string inScope = await server.CreateCollectionAsync(userId, "Scope-" + tag);
        string other = await server.CreateCollectionAsync(userId, "Other-" + tag);
        string first = await server.CreateDocumentAsync(userId, inScope, $"a {tag}.txt");
        string second = await server.CreateDocumentAsync(userId, inScope, $"b {tag}.txt");
        await server.CreateDocumentAsync(userId, other, $"c {tag}.txt");
        // The scope entry is built in memory and never stored in the registry.
        var scope = new RegistryEntry { BackendId = inScope, FileType = RegistryType.Collection, FilePath = "TorneTor\\Scope-" + tag };

        var results = await engine.Get<ISearchResource>().SearchAsync(
            new SearchParams(userId, tag, scope, 0, 20, SearchOrder.NAME_DESC, SearchMode.DOCUMENTS), CancellationToken.None);

        // Descending by name puts "b" before "a"; the document "c" in the other collection is left
        // out.
        Assert.Equal([second, first], results.Entries.Select(o => o.Id));
    }

    [Fact]
    public async Task LocationsAreCollectionsThenFoldersCutToThePageAndSortedByName()
    {
        var (engine, userId) = await SignedInEngineAsync();
        using var _ = engine;
        string tag = Guid.NewGuid().ToString("N")[..8];
        string collection = await server.CreateCollectionAsync(userId, "Beta " + tag);
        await server.CreateFolderAsync(userId, "Alpha " + tag, collection);
        await server.CreateFolderAsync(userId, "Gamma " + tag, collection);

        var search = engine.Get<ISearchResource>();
        var all = await search.SearchAsync(new SearchParams(userId, tag, null, 0, 20, SearchOrder.NAME_ASC, SearchMode.LOCATIONS), CancellationToken.None);
        // A page size of 2, in descending order.
        var page = await search.SearchAsync(new SearchParams(userId, tag, null, 0, 2, SearchOrder.NAME_DESC, SearchMode.LOCATIONS), CancellationToken.None);

        Assert.Equal(["Alpha " + tag, "Beta " + tag, "Gamma " + tag], all.Entries.Select(o => o.Name));
        // Ascending by name, collections and folders are mixed.
        Assert.Equal([RegistryType.Folder, RegistryType.Collection, RegistryType.Folder], all.Entries.Select(o => o.FileType));
        // The collection fills the page first, then one folder; hits count them all.
        Assert.Equal(["Beta " + tag, "Alpha " + tag], page.Entries.Select(o => o.Name));
        // Hits counts all three matches, not only the two on the page.
        Assert.Equal(3, page.Hits);
    }

    [Fact]
    public async Task WithoutTheServerTheSearchFallsBackToTheLocalRegistry()
    {
        var (engine, userId) = await SignedInEngineAsync();
        using var _ = engine;
        string tag = Guid.NewGuid().ToString("N")[..8];
        // The entry exists only in the local registry; the server does not know its backend id.
        var local = new RegistryEntry { Id = Guid.NewGuid().ToString(), UserId = userId, BackendId = "local-" + tag, FileName = $"offline {tag}.txt", FilePath = $"TorneTor\\offline {tag}.txt", FileType = RegistryType.Document };
        await engine.Get<TorneTor.Persistence.Db.IDbExecutor>().ExecuteAsync((IRegistryPersistence p, CancellationToken token) => p.InsertEntryAsync(local, token), CancellationToken.None);

        EntrySearchResults results;
        // Nothing listens on loopback port 1, so the server request fails; the scope restores the
        // address when it is disposed.
        using (new AppSettingsScope().Set("restServerUri", "https://127.0.0.1:1"))
        {
            results = await engine.Get<ISearchResource>().SearchAsync(
                new SearchParams(userId, tag, null, 0, 20, SearchOrder.NAME_ASC, SearchMode.DOCUMENTS), CancellationToken.None);
        }

        var hit = Assert.Single(results.Entries);
        Assert.Equal(local.BackendId, hit.Id);
        // The fallback hit is the local entry, marked as existing locally.
        Assert.True(hit.ExistsLocally);
    }
}
