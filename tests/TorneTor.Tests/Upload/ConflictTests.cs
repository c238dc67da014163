using System.Text;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents.Conflict;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Upload;

/// <summary>
/// A document changed locally while the server got a newer version is a conflict
/// (IConflictCreator, as the timeline's DocumentVersionChangedEndpoint and the upload's
/// DocumentChangedEndpoint use it). Keeping the local version sends it up as the resolution;
/// keeping the remote version first downloads it beside the document. Putting the remote version
/// in place (keep remote) and keeping both go through placeholder handles (Kernel32), which only
/// Windows has.
/// </summary>
[Collection(EngineCollection.Name)]
public class ConflictTests(ServerFixture server)
{
    private const string ServerVersion = "the server's second version";

    [Fact]
    public async Task ALocalChangeMeetingANewerServerVersionIsAConflictThatKeepingTheLocalVersionSendsUp()
    {
        var (engine, file) = await StartWithNewerServerVersionAsync();
        using var _ = engine;
        // What the consumer's FileChangedEndpoint leaves for a local edit.
        RegistryEntry entry = await UpdateAsync(engine, file, RegistryChangeType.CHANGED);
        var conflicts = engine.Get<IConflictCreator>();

        Assert.True(await conflicts.HasLocalConflictAsync(entry, CancellationToken.None));
        Assert.True(await conflicts.HasRemoteConflictAsync(entry, CancellationToken.None));
        await conflicts.CreateOrUpdateConflictAsync(entry, CancellationToken.None);
        entry = await UpdateAsync(engine, file, RegistryChangeType.NONE);
        Assert.True(entry.IsConflict);
        Assert.Equal(RegistryChangeType.NONE, entry.ChangeType);

        Assert.True(await engine.Get<ILocalConflictResolver>().ResolveAsync(entry, CancellationToken.None));
        entry = await UpdateAsync(engine, file, RegistryChangeType.NONE);
        Assert.True(entry.IsResolvedConflict);
        Assert.True(entry.Status.HasFlag(RegistryStatus.Upload));
        Assert.Equal(RegistryChangeType.CHANGED, entry.ChangeType);
    }

    [Fact]
    public void AConflictNameCarriesItsNumberOrMarkerBeforeTheExtension()
    {
        var entry = new RegistryEntry { FileName = "report.txt", FileType = RegistryType.Document };

        Assert.Equal("report (2).txt", entry.GetConflictFileName(false, 2));
        Assert.Equal("report_exception.txt", entry.GetConflictFileName(true));
    }

    [Fact]
    public async Task TheServersVersionOfAConflictIsDownloadedBesideTheDocument()
    {
        var (engine, file) = await StartWithNewerServerVersionAsync();
        using var _ = engine;
        RegistryEntry entry = await UpdateAsync(engine, file, RegistryChangeType.CHANGED);

        var download = await engine.Get<IRemoteConflictVersionDownloader>().DownloadRemoteConflictVersionAsync(entry, CancellationToken.None);

        Assert.Equal(2, download.RemoteVersion);
        Assert.Equal(ServerVersion, File.ReadAllText(download.TmpPath));
        Assert.StartsWith(DataPathUtils.GetDocumentConflictDirectory(entry), download.TmpPath);
    }

    /// <summary>
    /// A document of the user listed locally (version 1), then a second version on the server.
    /// </summary>
    private async Task<(LocalSyncSetup Engine, string File)> StartWithNewerServerVersionAsync()
    {
        // Collection names are unique in the server's tenant, which all tests share.
        string reports = "Reports " + Guid.NewGuid().ToString("N")[..8];
        string documentId = null!;
        var engine = await LocalSyncSetup.StartAsync(server, startServices: false, beforeStart: async sync =>
            documentId = await sync.UploadDocumentAsync(await sync.CreateCollectionAsync(reports), "report.txt", "first"));
        string file = engine.Open("TorneTor", reports, "report.txt");
        var store = server.Server.Store;
        lock (store.Gate)
        {
            store.AddVersion(store.Documents[documentId], store.Users[engine.UserId], "report.txt", Encoding.UTF8.GetBytes(ServerVersion), null);
        }
        return (engine, file);
    }

    /// <summary>
    /// Adds the change type to the file's registry entry; returns the entry as stored.
    /// </summary>
    private static Task<RegistryEntry> UpdateAsync(LocalSyncSetup engine, string file, RegistryChangeType add)
    {
        return engine.Get<IDbExecutor>().InvokeAsync<IRegistryPersistence, RegistryEntry>(async (p, token) =>
        {
            RegistryEntry entry = await p.LoadByFilePathAsync(DataPathUtils.GetInternalRelativePath(file), token);
            await p.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.NONE, add, token);
            return await p.LoadByIdAsync(entry.Id, token);
        }, CancellationToken.None);
    }
}
