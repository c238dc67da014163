/*
 * Requests thumbnails of a uint size by path or by user, backend id and version, and clears a
 * cache.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource;

public interface IThumbnailResource
{
    Task<ThumbnailRequest> GetThumbnailAsync(string path, uint size, CancellationToken cToken);

    Task<ThumbnailRequest> GetThumbnailAsync(string userId, string backendId, long version, uint size,
        CancellationToken cToken);

    void ClearThumbnailCache();
}
