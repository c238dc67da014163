using System.Text;
using System.Text.Json;
using TorneTor.Tests.Support;
using Vanara.PInvoke;

namespace TorneTor.Tests.CloudFilter;

/// <summary>
/// The sync root connected at start (CloudFilterResource.InitAsync) answers the host's callbacks:
/// a listed folder gets its server children as placeholders (FetchPlaceholdersEndpoint), an
/// opened file gets its server bytes (FetchDataEndpoint).
/// </summary>
[Collection(EngineCollection.Name)]
public class PlaceholderTests(ServerFixture server)
{
    /// <summary>
    /// The server's default tenant, which the sign-in's tenant folder is named after.
    /// </summary>
    private const string Tenant = "TorneTor";

    [Fact]
    public async Task ListingFoldersCreatesTheirServerChildrenAsPlaceholders()
    {
        using var engine = await SyncEngine.StartAsync(async userId =>
        {
            string collectionId = await CreateCollectionAsync(userId, "Projects");
            JsonElement folder = await server.CallAsync(HttpMethod.Post, $"/_test/folders?actor={userId}", new { Name = "Plans", Collection = collectionId });
            CreateDocument(userId, "plan.txt", "first plan", folderId: folder.GetProperty("id").GetString());
        });

        string file = engine.Open(Tenant, "Projects", "Plans", "plan.txt");

        Assert.True(File.Exists(file));
        Assert.Equal("first plan".Length, new FileInfo(file).Length);
    }

    [Fact]
    public async Task ReadingAPlaceholderWritesTheServersBytes()
    {
        const string content = "the server's bytes";
        using var engine = await SyncEngine.StartAsync(async userId =>
        {
            string collectionId = await CreateCollectionAsync(userId, "Reports");
            CreateDocument(userId, "report.txt", content, collectionId: collectionId);
        });
        string file = engine.Open(Tenant, "Reports", "report.txt");
        Assert.NotEqual(content, File.ReadAllText(file));

        var transfer = CldApiHost.RaiseFetchData(file, 0, content.Length);

        Assert.Equal(content.Length, transfer.BytesWritten);
        Assert.Equal(content, File.ReadAllText(file));
    }

    private async Task<string> CreateCollectionAsync(string userId, string name)
    {
        JsonElement collection = await server.CallAsync(HttpMethod.Post, $"/_test/as/{userId}/collections", new { Name = name });
        return collection.GetProperty("id").GetString()!;
    }

    private void CreateDocument(string userId, string name, string content, string? collectionId = null, string? folderId = null)
    {
        var store = server.Server.Store;
        lock (store.Gate)
        {
            store.CreateDocument(store.Users[userId], name, Encoding.UTF8.GetBytes(content), null, collectionId, folderId);
        }
    }
}
