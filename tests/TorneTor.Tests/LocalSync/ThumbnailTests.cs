using TorneTor.Resource;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.LocalSync;

/// <summary>
/// Thumbnails for the shell: the server's preview of a document version, kept in the preview cache.
/// The shell asks for a file path, which is read as a placeholder (Kernel32): that entry runs on
/// Windows only, the document entry below it here.
/// </summary>
[Collection(EngineCollection.Name)]
public class ThumbnailTests(ServerFixture server)
{
    [Fact]
    public async Task AnImagesPreviewIsCachedAndATextFileHasNone()
    {
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collection = await sync.CreateCollectionAsync("Pictures");
        string image = await sync.UploadDocumentAsync(collection, "photo.png", "png bytes");
        string text = await sync.UploadDocumentAsync(collection, "notes.txt", "words");
        var thumbnails = sync.Get<IThumbnailResource>();

        ThumbnailRequest preview = await thumbnails.GetThumbnailAsync(sync.UserId, image, 1, 256, CancellationToken.None);
        ThumbnailRequest none = await thumbnails.GetThumbnailAsync(sync.UserId, text, 1, 256, CancellationToken.None);

        Assert.Equal("png bytes", File.ReadAllText(preview.ThumbnailPath));
        Assert.False(none.IsRemoteAvailable);
        Assert.False(none.IsNotYetAvailable);
    }
}
