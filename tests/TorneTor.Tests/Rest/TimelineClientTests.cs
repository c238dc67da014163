/*
 * Reads a user's timeline through the REST client in pages of three and checks that paging
 * continues from the last id seen. The test signs in a new user, creates a collection and uploads
 * the same temporary file into it under three names. It then scrolls the timeline, filtered to two
 * event types, until a page comes back short. The temporary file is created when the class is
 * constructed and deleted in Dispose, so each test gets its own file.
 */
using Ninject;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Rest;

[Collection(EngineCollection.Name)]
public class TimelineClientTests(ServerFixture server) : IDisposable
{
    private readonly StandardKernel _kernel = RestClientKernel.Create();
    /// <summary>
    /// GetTempFileName creates an empty file on disk, so every upload sends that same empty file.
    /// </summary>
    private readonly string _file = Path.GetTempFileName();

    [Fact]
    public async Task TheTimelineIsReadPageByPageFromTheLastId()
    {
        string userId = await _kernel.SignInNewUserAsync(server);
        Collection collection = await _kernel.Get<ICollectionsRestClient>().CreateCollectionAsync(userId, "Timeline " + Guid.NewGuid(), CancellationToken.None);
        var documents = _kernel.Get<IDocumentsRestClient>();
        foreach (string name in new[] { "a.txt", "b.txt", "c.txt" })
        {
            await documents.UploadDocumentAsync(userId, name, _file, null, collection.Id, null, CancellationToken.None);
        }

        var timeline = _kernel.Get<ITimelineRestClient>();
        List<string> types = ["collection-created", "document-added-to-collection"];
        var pages = new List<List<TimelineEntry>>();
        // A null last id asks for the first page.
        string? lastId = null;
        do
        {
            pages.Add((await timeline.ScrollAsync(userId, lastId, types, CancellationToken.None, 3)).Entries);
            // If a page is empty, LastOrDefault yields null and the previous id is kept.
            lastId = pages[^1].LastOrDefault()?.Id ?? lastId;
        }
        while (pages[^1].Count == 3);
        List<TimelineEntry> entries = pages.SelectMany(p => p).ToList();

        Assert.Equal([3, 1], pages.Select(p => p.Count));
        Assert.Equal(["collection-created", "document-added-to-collection", "document-added-to-collection", "document-added-to-collection"], entries.Select(e => e.Type));
        // The ids must already be in ordinal order, so ids grow along the timeline.
        Assert.Equal(entries.Select(e => e.Id).Order(StringComparer.Ordinal), entries.Select(e => e.Id));
        Assert.All(entries, e => Assert.Equal((userId, userId, collection.Id), (e.UserId, e.Creator, e.GetStringDetail("collection"))));
    }

    public void Dispose()
    {
        File.Delete(_file);
    }
}
