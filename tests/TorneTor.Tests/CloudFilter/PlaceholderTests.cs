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
        // Collection names are unique in the server's tenant, which all tests share.
        string projects = "Projects " + Guid.NewGuid().ToString("N")[..8];
        using var engine = await LocalSyncSetup.StartAsync(server, startServices: false, beforeStart: async sync =>
        {
            string folderId = await server.CreateFolderAsync(sync.UserId, "Plans", await sync.CreateCollectionAsync(projects));
            await server.CreateDocumentAsync(sync.UserId, null, "plan.txt", "first plan", folderId);
        });

        string file = engine.Open(Tenant, projects, "Plans", "plan.txt");

        Assert.True(File.Exists(file));
        Assert.Equal("first plan".Length, new FileInfo(file).Length);
    }

    [Fact]
    public async Task ReadingAPlaceholderWritesTheServersBytes()
    {
        // Collection names are unique in the server's tenant, which all tests share.
        string reports = "Reports " + Guid.NewGuid().ToString("N")[..8];
        const string content = "the server's bytes";
        using var engine = await LocalSyncSetup.StartAsync(server, startServices: false, beforeStart: async sync =>
            await sync.UploadDocumentAsync(await sync.CreateCollectionAsync(reports), "report.txt", content));
        string file = engine.Open(Tenant, reports, "report.txt");
        Assert.NotEqual(content, File.ReadAllText(file));

        var transfer = CldApiHost.RaiseFetchData(file, 0, content.Length);

        Assert.Equal(content.Length, transfer.BytesWritten);
        Assert.Equal(content, File.ReadAllText(file));
    }
}
