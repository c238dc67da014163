/*
 * Downloads one document preview through the REST client and writes it to the request's thumbnail
 * path; it is the operation type that ThumbnailFetcher's concurrent base class is built on.
 */
using System.IO;
using TorneTor.FileSystem.Resources;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Utils.Fetcher;

namespace TorneTor.Resource;

public class FetchThumbnailOperation : AFetchOperation<ThumbnailFetchRequest>
{
    private readonly IDocumentRestClient _documentRestClient;
    private readonly IDiskSpaceResource _diskSpaceResource;

    public FetchThumbnailOperation(
        IDocumentRestClient documentRestClient,
        IDiskSpaceResource diskSpaceResource)
    {
        _documentRestClient = documentRestClient;
        _diskSpaceResource = diskSpaceResource;
    }

    protected override async Task FetchAsync(ThumbnailFetchRequest request)
    {
        using DownloadRequest previewDownloadRequest = await _documentRestClient.DownloadPreviewAsync(
            request.UserId,
            request.BackendId,
            request.Size,
            request.Version,
            CancellationToken);

        // The download request is made before this check, so an existing file still costs a
        // request, and an existing thumbnail is never overwritten.
        if (File.Exists(request.ThumbnailPath)) return;

        await _diskSpaceResource.ThrowIfOutOfDiskSpaceAsync(
            request.ThumbnailPath,
            previewDownloadRequest.ContentLength,
            CancellationToken);

        // Any failure while opening or copying deletes whatever exists at the path and is
        // swallowed, so a partial file does not remain and the task still completes without an
        // exception.
        try
        {
            await using FileStream? fileStream = File.Open(request.ThumbnailPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None);

            await previewDownloadRequest.DataStream.CopyToAsync(fileStream, CancellationToken);
        }
        catch
        {
            if (File.Exists(request.ThumbnailPath))
            {
                File.Delete(request.ThumbnailPath);
            }
        }
    }
}
