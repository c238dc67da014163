using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Timeline;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Service.Sync;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Timeline;

/// <summary>
/// The server's changes reach the engine through its timeline: TimelineSyncService polls and stores
/// the entries, TimelineDispatcherService (a SyncService component) hands them to the endpoints.
/// Endpoints that move or delete files, or check their locks, read the placeholder state through
/// Kernel32 and run on Windows only; a document added or renamed reaches the sync folder here too.
/// </summary>
[Collection(EngineCollection.Name)]
public class TimelineTests(ServerFixture server)
{
    [Fact]
    public async Task ChangesMadeOnTheServerReachTheRegistryAfterAPoll()
    {
        using var engine = new TestKernel();
        string userId = await StartAsync(engine);
        // The random eight-character suffix keeps the name apart from those of other tests, since
        // the server is started once for the whole collection and keeps their data.
        string collectionId = await server.CreateCollectionAsync(userId, "Projects " + Guid.NewGuid().ToString("N")[..8]);
        // The collection is synced before the server changes, so it already has a registry entry
        // when the entries are applied and LoadCollectionAsync reads it.
        await engine.SyncCollectionAsync(userId, collectionId);
        // Archiving goes through a /_test route with the user as actor, and linking goes through
        // the API as the user; the assertions expect both the ARCHIVED and Linked flags
        // afterwards.
        await server.CallAsync(HttpMethod.Put, $"/_test/collections/{collectionId}?actor={userId}", new { Archived = true });
        await server.AsAsync(userId, HttpMethod.Post, $"/links/collection/{collectionId}", new { });

        await PollAsync(engine);
        await ApplyAsync(engine);

        var collection = await LoadCollectionAsync(engine, collectionId);
        // Nothing may be left in any status but FINISHED, so every entry the poll stored was
        // handled, with none skipped or left failed.
        var events = await engine.InvokeAsync<ITimelinePersistence, IEnumerable<TimelineEntry>>((p, t) => p.GetEventsNotWithStatusAsync(TimelineEntryStatus.FINISHED, t));
        Assert.True(collection.Status.HasFlag(RegistryStatus.ARCHIVED));
        Assert.True(collection.Status.HasFlag(RegistryStatus.Linked));
        Assert.Empty(events);
    }

    [Fact]
    public async Task EntriesMadeObsoleteByALaterOneForTheSameDocumentAreSkipped()
    {
        using var engine = new TestKernel();
        string userId = await StartAsync(engine);
        // Unlike the first test, this collection is not synced to the engine before the poll.
        string collectionId = await server.CreateCollectionAsync(userId, "Unsynced " + Guid.NewGuid().ToString("N")[..8]);
        string deleted = await server.CreateDocumentAsync(userId, collectionId, "gone.txt", "x");
        string renamed = await server.CreateDocumentAsync(userId, collectionId, "kept.txt", "x");
        // Both documents are renamed twice, and only the first is then deleted.
        foreach (string name in new[] { "gone-1.txt", "gone-2.txt" })
        {
            await server.AsAsync(userId, HttpMethod.Put, $"/documents/{deleted}/name", new { Name = name });
        }
        foreach (string name in new[] { "kept-1.txt", "kept-2.txt" })
        {
            await server.AsAsync(userId, HttpMethod.Put, $"/documents/{renamed}/name", new { Name = name });
        }
        await server.AsAsync(userId, HttpMethod.Delete, $"/documents/{deleted}");

        await PollAsync(engine);
        await ApplyAsync(engine);

        // Every entry past NEW has been handled by the dispatcher. The SKIPPED and FINISHED id
        // sets below sort these entries, and any other status is shown as FAILED in the tuples.
        var events = await engine.InvokeAsync<ITimelinePersistence, IEnumerable<TimelineEntry>>((p, t) => p.GetEventsNotWithStatusAsync(TimelineEntryStatus.NEW, t));
        var skipped = (await engine.InvokeAsync<ITimelinePersistence, IEnumerable<TimelineEntry>>((p, t) => p.GetEventsWithStatusAsync(TimelineEntryStatus.SKIPPED, t))).Select(e => e.Id).ToHashSet();
        var finished = (await engine.InvokeAsync<ITimelinePersistence, IEnumerable<TimelineEntry>>((p, t) => p.GetEventsWithStatusAsync(TimelineEntryStatus.FINISHED, t))).Select(e => e.Id).ToHashSet();
        // Only the two documents' entries are kept, each as (which document, entry type, status).
        // The list is compared in the order the persistence returned it.
        var statuses = events
            .Where(e => e.GetStringDetailOrNull("document-id") is { } id && (id == deleted || id == renamed))
            .Select(e => (e.GetStringDetail("document-id") == deleted ? "deleted" : "renamed", e.Type, skipped.Contains(e.Id) ? TimelineEntryStatus.SKIPPED : finished.Contains(e.Id) ? TimelineEntryStatus.FINISHED : TimelineEntryStatus.FAILED))
            .ToList();
        // For the deleted document only the delete runs, so its addition and both renames are
        // skipped. For the kept one the addition and the last rename run, and the earlier rename
        // is skipped.
        Assert.Equal(
        [
            ("deleted", "document-added-to-collection", TimelineEntryStatus.SKIPPED),
            ("renamed", "document-added-to-collection", TimelineEntryStatus.FINISHED),
            ("deleted", "document-renamed", TimelineEntryStatus.SKIPPED),
            ("deleted", "document-renamed", TimelineEntryStatus.SKIPPED),
            ("renamed", "document-renamed", TimelineEntryStatus.SKIPPED),
            ("renamed", "document-renamed", TimelineEntryStatus.FINISHED),
            ("deleted", "document-deleted", TimelineEntryStatus.FINISHED)
        ], statuses);
    }

    /// <summary>
    /// Three cases: the account's own right raised to editor is taken as EDIT; another user's
    /// change leaves the account at VIEWER; the account made owner also stays at VIEWER.
    /// </summary>
    [Theory]
    [InlineData("self", "editor", RegistryRight.EDIT)]
    [InlineData("other", "editor", RegistryRight.VIEWER)]
    [InlineData("self", "owner", RegistryRight.VIEWER)]
    public async Task ARightChangedOnTheServerIsTakenOnlyWhenItIsTheAccountsOwnAndNotOwnership(string sharee, string right, RegistryRight expected)
    {
        using var engine = new TestKernel();
        string userId = await StartAsync(engine);
        string owner = await server.CreateUserAsync();
        string other = await server.CreateUserAsync();
        string collectionId = await server.CreateCollectionAsync(owner, "Shared " + Guid.NewGuid().ToString("N")[..8]);
        // Both users start as viewers before the collection is synced, so the engine begins from
        // VIEWER.
        await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{collectionId}?actor={owner}", new { Type = "user", Id = userId, Right = "viewer" });
        await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{collectionId}?actor={owner}", new { Type = "user", Id = other, Right = "viewer" });
        await engine.SyncCollectionAsync(userId, collectionId);
        // The one change under test: sharee picks whose right is set, and right picks the new
        // level.
        await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{collectionId}?actor={owner}", new { Type = "user", Id = sharee == "self" ? userId : other, Right = right });

        await PollAsync(engine);
        await ApplyAsync(engine);

        Assert.Equal(expected, (await LoadCollectionAsync(engine, collectionId)).Right);
    }

    [Fact]
    public async Task JoiningAndLeavingAGroupOnTheServerReachesTheAccountsGroups()
    {
        using var engine = new TestKernel();
        string userId = await StartAsync(engine);
        // Both groups are made with the user as actor. Only Left gets the user as a member before
        // the first poll and apply, so the engine holds that membership before it is removed.
        string joined = (await server.CallAsync(HttpMethod.Post, $"/_test/groups?actor={userId}", new { Name = "Joined" })).GetProperty("id").GetString()!;
        string left = (await server.CallAsync(HttpMethod.Post, $"/_test/groups?actor={userId}", new { Name = "Left" })).GetProperty("id").GetString()!;
        await server.CallAsync(HttpMethod.Put, $"/_test/groups/{left}/members/{userId}?actor={userId}");
        await PollAsync(engine);
        await ApplyAsync(engine);
        // The second round joins Joined and leaves Left, and the assertions read the account's
        // groups after one more poll and apply.
        await server.CallAsync(HttpMethod.Put, $"/_test/groups/{joined}/members/{userId}?actor={userId}");
        await server.CallAsync(HttpMethod.Delete, $"/_test/groups/{left}/members/{userId}?actor={userId}");

        await PollAsync(engine);
        await ApplyAsync(engine);

        var groups = await engine.InvokeAsync<IUserGroupPersistence, IEnumerable<string>>((p, t) => p.GetGroupsForUserAsync(userId, t));
        Assert.Contains(joined, groups);
        Assert.DoesNotContain(left, groups);
    }

    [Fact]
    public async Task ADocumentRenamedOnTheServerTakesItsNewNameInTheSyncFolder()
    {
        string harbour = "Harbour " + Guid.NewGuid().ToString("N")[..8];
        // Started with startServices false; the timeline moves here through this test's PollAsync
        // and ApplyAsync calls.
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collectionId = await sync.CreateCollectionAsync(harbour);
        string documentId = await sync.UploadDocumentAsync(collectionId, "berth-fees.txt", "fees");
        // The file's path in the sync folder, under TorneTor and the collection's name, before the
        // rename.
        string file = sync.Open("TorneTor", harbour, "berth-fees.txt");
        // A second user, made an editor of the collection, makes the rename below.
        string other = await AnotherEditorAsync(sync.UserId, collectionId);
        // The set-up's own entries are dropped here, so the apply below works on the rename.
        await SkipTimelineSoFarAsync(sync.Engine);
        await server.AsAsync(other, HttpMethod.Put, $"/documents/{documentId}/name", new { Name = "berth-fees-2031.txt" });

        await PollAsync(sync.Engine);
        await ApplyAsync(sync.Engine);

        // Exactly one registry entry must exist for the document id, and it must carry the new
        // name.
        var entry = Assert.Single(await sync.Engine.InvokeAsync<IRegistryPersistence, IEnumerable<RegistryEntry>>((p, t) => p.LoadByBackendIdAsync(documentId, RegistryType.Document, t)));
        Assert.Equal("berth-fees-2031.txt", entry.FileName);
        // The new name sits in the same directory as the old file, and the old path no longer
        // exists.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "berth-fees-2031.txt")));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task AListedFolderReceivesADocumentAddedToItOnTheServer()
    {
        string cellar = "Cellar " + Guid.NewGuid().ToString("N")[..8];
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collectionId = await sync.CreateCollectionAsync(cellar);
        // Barrels is made on the server inside the collection and then opened in the sync folder,
        // so it is listed there before the document arrives.
        string folderId = await server.CreateFolderAsync(sync.UserId, "Barrels", collectionId);
        string folder = sync.Open("TorneTor", cellar, "Barrels");
        string other = await AnotherEditorAsync(sync.UserId, collectionId);
        await SkipTimelineSoFarAsync(sync.Engine);
        // The other editor creates the document directly in the folder, with no collection id
        // given.
        await server.CreateDocumentAsync(other, null, "barrel-labels.txt", "labels", folderId);

        await PollAsync(sync.Engine);
        await ApplyAsync(sync.Engine);

        Assert.True(File.Exists(Path.Combine(folder, "barrel-labels.txt")));
    }

    private static Task<RegistryEntry> LoadCollectionAsync(TestKernel engine, string collectionId)
    {
        return engine.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, t) => p.LoadCollectionByBackendIdAsync(collectionId, t));
    }

    private static Task PollAsync(TestKernel engine)
    {
        // The cast reaches TestRunDirectAsync on the concrete class; it throws
        // InvalidCastException if ITimelineSyncService resolves to another type.
        return ((TimelineSyncService)engine.Get<ITimelineSyncService>()).TestRunDirectAsync(CancellationToken.None);
    }

    /// <summary>
    /// A signed-in account whose SyncService components are initialized, as UserServices does
    /// before any service runs (the dispatcher's configuration names the entry types polled).
    /// </summary>
    private static async Task<string> StartAsync(TestKernel engine)
    {
        string userId = (await engine.StartSignedInAsync()).UserId;
        await engine.Get<ITimelineDispatcherService>().InitializeAsync(CancellationToken.None);
        return userId;
    }

    private async Task<string> AnotherEditorAsync(string ownerId, string collectionId)
    {
        string other = await server.CreateUserAsync();
        // The right is given with the owner as actor, at editor level.
        await server.CallAsync(HttpMethod.Put, $"/_test/rights/collection/{collectionId}?actor={ownerId}", new { Type = "user", Id = other, Right = "editor" });
        return other;
    }

    /// <summary>
    /// For a started sync: the dispatcher initialized, as UserServices does, and the timeline so far
    /// (the test's own set-up) polled and dropped.
    /// </summary>
    private static async Task SkipTimelineSoFarAsync(TestKernel engine)
    {
        await engine.Get<ITimelineDispatcherService>().InitializeAsync(CancellationToken.None);
        await engine.DropTimelineSoFarAsync();
    }

    /// <summary>
    /// A run of the dispatcher (ForceRunDirectAsync: TestRunDirectAsync pauses the component, and a
    /// paused dispatcher handles nothing).
    /// </summary>
    private static Task ApplyAsync(TestKernel engine)
    {
        return engine.Get<ITimelineDispatcherService>().ForceRunDirectAsync(CancellationToken.None);
    }
}
