/*
 * Tests the document clients against the test server: upload, a new version, metadata, a download
 * from an offset, and locking. Files to upload are written into a temporary directory made for
 * each test instance, and Dispose deletes it with all its contents. Each test signs in new users
 * and creates its own collection under a GUID name, so tests sharing the server do not see each
 * other's documents.
 */
using System.Net;
using System.Text;
using Ninject;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Exceptions;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Rest;

[Collection(EngineCollection.Name)]
public class DocumentClientTests(ServerFixture server) : IDisposable
{
    private readonly StandardKernel _kernel = RestClientKernel.Create();
    /// <summary>
    /// CreateTempSubdirectory gives a new, uniquely named directory for every test instance.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("rest-documents-").FullName;

    [Fact]
    public async Task AnUploadedDocumentTakesANewVersionAndIsDownloadedFromAnOffset()
    {
        string userId = await _kernel.SignInNewUserAsync(server);
        Collection collection = await _kernel.Get<ICollectionsRestClient>().CreateCollectionAsync(userId, "Upload " + Guid.NewGuid(), CancellationToken.None);
        var documentClient = _kernel.Get<IDocumentRestClient>();

        UploadDocumentResponse uploaded = await _kernel.Get<IDocumentsRestClient>().UploadDocumentAsync(
            userId, "notes.txt", WriteFile("first version"), null, collection.Id, null, CancellationToken.None);
        // The new version has both a new name and longer content, and the metadata checks below
        // expect both.
        NewVersionUploadResponse newVersion = await documentClient.UploadNewVersionAsync(
            userId, uploaded.Id, "notes v2.txt", WriteFile("the second version"), CancellationToken.None);
        DocumentFullMetadata metadata = await documentClient.GetDocumentMetadataAsync(userId, uploaded.Id, CancellationToken.None);
        using DownloadRequest download = await documentClient.DownloadDocumentAsync(userId, uploaded.Id, 4, CancellationToken.None);
        using StreamReader reader = new(download.DataStream, Encoding.UTF8);

        Assert.False(uploaded.HasFailedFolders);
        Assert.Equal(2, newVersion.Version);
        // Size 18 is the byte length of "the second version" in UTF-8: 3 + 1 + 6 + 1 + 7
        // characters, all ASCII.
        Assert.Equal(("notes v2.txt", 2L, 18L), (metadata.Name, metadata.Version, metadata.Size));
        // Only the collection the document was uploaded into is listed as visible.
        Assert.Equal([collection.Id], metadata.Collections.Visible);
        // Downloading from offset 4 skips "the ", leaving 18 - 4 = 14 bytes, "second version".
        Assert.Equal(14, download.ContentLength);
        Assert.Equal("second version", await reader.ReadToEndAsync());
    }

    [Fact]
    public async Task ALockIsRefusedWhileAnotherUserHoldsIt()
    {
        string ownerId = await _kernel.SignInNewUserAsync(server);
        string otherId = await _kernel.SignInNewUserAsync(server);
        Collection collection = await _kernel.Get<ICollectionsRestClient>().CreateCollectionAsync(ownerId, "Shared " + Guid.NewGuid(), CancellationToken.None);
        // Makes the other user an editor of the collection, so the later refusal comes from the
        // lock and not from missing access.
        await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{collection.Id}?actor={ownerId}", new { Type = "user", Id = otherId, Right = "editor" });
        UploadDocumentResponse document = await _kernel.Get<IDocumentsRestClient>().UploadDocumentAsync(
            ownerId, "contract.txt", WriteFile("terms"), null, collection.Id, null, CancellationToken.None);
        var documentClient = _kernel.Get<IDocumentRestClient>();

        // The owner must lock first; the second lock attempt, by the other user, is the one
        // refused.
        await documentClient.AddLockAsync(ownerId, document.Id, CancellationToken.None);
        // ThrowsAsync checks the exact type, so a lock conflict must surface as
        // RestClientException itself, not as a subclass.
        var refused = await Assert.ThrowsAsync<RestClientException>(() => documentClient.AddLockAsync(otherId, document.Id, CancellationToken.None));
        DocumentLockMetadata seenByOther = await documentClient.GetDocumentMetadataAsync<DocumentLockMetadata>(otherId, document.Id, CancellationToken.None);

        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Equal("locked", refused.ErrorResponse.Error);
        // The other user can still read who holds the lock and which action it blocks.
        Assert.Equal(["create-new-version"], seenByOther.Locks);
        Assert.Equal(ownerId, seenByOther.LockedBy);
    }

    private string WriteFile(string content)
    {
        // A GUID file name keeps each written file distinct within the directory.
        string path = Path.Combine(_directory, Guid.NewGuid() + ".txt");
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose()
    {
        // A recursive delete removes the directory and every file the test wrote into it.
        Directory.Delete(_directory, true);
    }
}
