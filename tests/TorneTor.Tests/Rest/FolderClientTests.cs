/*
 * Tests folder listing against the test server. A small tree is built through the server's
 * helpers, with Projects at the top level and Alpha and Beta under it. Deeper sits under Beta, and
 * one document is uploaded into Projects. The clients then list the top level, the children of
 * Projects and the documents in Projects. The upload uses a temporary file that Dispose deletes.
 */
using Ninject;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Rest;

[Collection(EngineCollection.Name)]
public class FolderClientTests(ServerFixture server) : IDisposable
{
    private readonly StandardKernel _kernel = RestClientKernel.Create();
    /// <summary>
    /// GetTempFileName creates an empty file on disk, so the uploaded document has no content.
    /// </summary>
    private readonly string _file = Path.GetTempFileName();

    [Fact]
    public async Task AFolderListsItsSubfoldersAndDocuments()
    {
        string userId = await _kernel.SignInNewUserAsync(server);
        Collection collection = await _kernel.Get<ICollectionsRestClient>().CreateCollectionAsync(userId, "Folders " + Guid.NewGuid(), CancellationToken.None);
        // Created with no parent, so it is the only top-level folder in the collection.
        string parent = await server.CreateFolderAsync(userId, "Projects", collection.Id);
        string child = await server.CreateFolderAsync(userId, "Beta", collection.Id, parent);
        await server.CreateFolderAsync(userId, "Alpha", collection.Id, parent);
        // Only Beta gets a subfolder, which lets the test tell the two children apart by
        // HasSubfolders.
        await server.CreateFolderAsync(userId, "Deeper", collection.Id, child);
        await _kernel.Get<IDocumentsRestClient>().UploadDocumentAsync(userId, "plan.txt", _file, null, null, parent, CancellationToken.None);

        IList<Folder> topLevel = await _kernel.Get<IFoldersRestClient>().GetFoldersAsync(
            FolderFetchParams.AllInFolderAndCollectionWithSharings(userId, collection.Id, null), CancellationToken.None);
        IList<Folder> children = await _kernel.Get<IFoldersRestClient>().GetFoldersAsync(
            FolderFetchParams.AllInFolderAndCollectionWithSharings(userId, collection.Id, parent), CancellationToken.None);
        DocumentSearchResults<DocumentSyncMetadata> documents = await _kernel.Get<IDocumentsRestClient>().GetAsync<DocumentSyncMetadata>(
            userId, collection.Id, null, parent, null, 0, 10, CancellationToken.None);

        Assert.Equal([parent], topLevel.Select(f => f.Id));
        // Beta was created before Alpha, so this expects the listing in name order rather than
        // creation order.
        Assert.Equal(["Alpha", "Beta"], children.Select(f => f.Name));
        Assert.All(children, f => Assert.Equal((parent, collection.Id), (f.Parent, f.Collection)));
        // HasSubfolders is nullable, and .Value throws if the server left it unset: false for
        // Alpha, true for Beta, which holds Deeper.
        Assert.Equal([false, true], children.Select(f => f.HasSubfolders!.Value));
        Assert.Equal("plan.txt", Assert.Single(documents.Documents).Name);
    }

    public void Dispose()
    {
        File.Delete(_file);
    }
}
