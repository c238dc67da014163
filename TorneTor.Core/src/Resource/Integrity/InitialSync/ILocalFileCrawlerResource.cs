using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Integrity.InitialSync;

/// <summary>
/// Runs before or during the initial sync. CrawlForDeletedEntriesAsync returns the entries that
/// were removed locally since the last sync.
/// </summary>
public interface ILocalFileCrawlerResource
{
    /// <summary>
    /// Removes orphaned registry entries that are not tracked.
    /// </summary>
    Task RemoveUntrackedRegistryOrphansAsync(CancellationToken cToken);
    Task FlushCrawledEventsAsync(string dirPath, bool recursive, CancellationToken cToken);

    /// <summary>
    /// Finds all file/folder-entries that have been locally deleted since last sync.
    /// </summary>
    Task<IList<RegistryEntry>> CrawlForDeletedEntriesAsync(CancellationToken cToken);

    /// <summary>
    /// Flushes crawled events for the whole sync dir, while FlushCrawledEventsAsync flushes them
    /// for a single directory.
    /// </summary>
    Task FlushSyncDirCrawledEvents(CancellationToken cToken);
}
