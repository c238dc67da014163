/*
 * Fetches by a string key with an untyped payload and yields a FetchResult; CancelAll is
 * synchronous.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Fetch;

namespace TorneTor.Resource;

public interface IThumbnailFetcher
{
    Task<FetchResult> FetchAsync(string fetchKey, object payload, CancellationToken cToken);

    void CancelAll();
}
