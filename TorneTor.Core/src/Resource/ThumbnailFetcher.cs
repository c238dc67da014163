/*
 * Declares the concurrent fetcher for thumbnail downloads, the request record it is fed, and
 * ThumbnailRequest, a result that either carries a thumbnail path or marks the thumbnail as absent
 * or not yet available.
 */
using TorneTor.Rest.Clients.Documents;
using TorneTor.Utils;
using TorneTor.Utils.Fetch;
using Ninject;
using Ninject.Syntax;

namespace TorneTor.Resource;

public class ThumbnailFetcher : ConcurrentFetcher<FetchThumbnailOperation>, IThumbnailFetcher
{
    public ThumbnailFetcher(IResolutionRoot resolutionRoot) : base(resolutionRoot)
    {
    }
}

public record struct ThumbnailFetchRequest(
    string ThumbnailPath,
    string UserId,
    string BackendId,
    long Version,
    PreviewSize Size);

public sealed class ThumbnailRequest
{
    public string ThumbnailPath { get; }
    public bool IsNotYetAvailable { get; }
    /// <summary>
    /// True only when a path was supplied; both Empty and NotYetAvailable report false and differ
    /// only in IsNotYetAvailable.
    /// </summary>
    public bool IsRemoteAvailable => !string.IsNullOrEmpty(ThumbnailPath);

    /// <summary>
    /// Each access builds a new instance, so compare by the properties, not by reference.
    /// </summary>
    public static ThumbnailRequest Empty => new(false, string.Empty);
    public static ThumbnailRequest NotYetAvailable => new(true, string.Empty);

    private ThumbnailRequest(bool isNotYetAvailable, string thumbnailPath)
    {
        IsNotYetAvailable = isNotYetAvailable;
        ThumbnailPath = thumbnailPath;
    }

    public ThumbnailRequest(string thumbnailPath) : this(false, thumbnailPath)
    {
    }
}
