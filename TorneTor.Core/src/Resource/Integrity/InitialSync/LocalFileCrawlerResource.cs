/*
 * Reconciles the local registry and the queued file system event store with what is actually on
 * disk, for use during initial sync. Crawl results for a directory are written to the event queue,
 * registry entries without a backend connection whose file is gone are deleted in a single
 * transaction, and entries with a backend connection whose file is gone are returned as deletion
 * candidates. Both registry passes first check for a file on disk, then check for pending events
 * on its path that are not of the CHANGED or ATTRIBUTE_CHANGED kind. Such an event keeps an entry
 * out of either result. Each public operation logs its elapsed time and turns crawl or database
 * failures into a warning.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Integrity.Utils;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.Integrity.InitialSync;

public class LocalFileCrawlerResource : ILocalFileCrawlerResource
{
    private readonly ILocalFileCrawler _localFileCrawler;
    private readonly IDbExecutor _dbExecutor;
    private readonly IFileSystemEventPersistence _fileSystemEventPersistence;
    /// <summary>
    /// Decides whether a registry entry still exists on disk; both registry passes skip any entry
    /// for which it reports true.
    /// </summary>
    private readonly IFileUtils _fileUtils;
    private readonly IIntegrityUtils _integrityUtils;

    private readonly ILog _logger = LogManager.GetLogger(typeof(LocalFileCrawlerResource));

    public LocalFileCrawlerResource(
        ILocalFileCrawler localFileCrawler,
        IDbExecutor dbExecutor,
        IFileSystemEventPersistence fileSystemEventPersistence,
        IFileUtils fileUtils,
        IIntegrityUtils integrityUtils)
    {
        _localFileCrawler = localFileCrawler;
        _dbExecutor = dbExecutor;
        _fileSystemEventPersistence = fileSystemEventPersistence;
        _fileUtils = fileUtils;
        _integrityUtils = integrityUtils;
    }

    /// <summary>
    /// Deletes registry entries that have no backend connection and whose file is gone. Every
    /// failure, including cancellation, ends as a logged warning and is never thrown.
    /// </summary>
    public async Task RemoveUntrackedRegistryOrphansAsync(CancellationToken cToken)
    {
        try
        {
            var untrackedCleanupStartTimestamp = Stopwatch.GetTimestamp();
            // The scan and its deletes share one transaction, so the existence checks and the
            // removals see the same database state.
            await _dbExecutor.TransactionalAsync<IRegistryPersistence, IFileSystemEventPersistence>(
                ProcessRemoveUntrackedRegistryOrphansAsync,
                cToken
            );

            _logger.Debug($"Untracked orphaned entries cleanup completed. Took: {Stopwatch.GetElapsedTime(untrackedCleanupStartTimestamp).TotalMilliseconds}ms");
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed untracked orphaned entries cleanup", ex);
        }
    }

    /// <summary>
    /// Crawls the whole sync base directory recursively and queues what it finds.
    /// </summary>
    public Task FlushSyncDirCrawledEvents(CancellationToken cToken)
    {
        var path = DataPathUtils.SyncBaseDir;
        return FlushCrawledEventsAsync(path, true, cToken);
    }

    public async Task FlushCrawledEventsAsync(string dirPath,
        bool recursive,
        CancellationToken cToken)
    {
        // These argument and directory checks sit outside the try block, so a blank path or a
        // missing directory reaches the caller as an exception. Errors from the crawl itself are
        // only logged.
        ArgumentException.ThrowIfNullOrWhiteSpace(dirPath);
        if (!_fileUtils.DirectoryExists(dirPath))
        {
            throw new DirectoryNotFoundException($"Directory '{Obfuscator.Path(dirPath)}' does not exist.");
        }

        var crawlStartedStamp = Stopwatch.GetTimestamp();
        try
        {
            _logger.Debug($"Performing file crawl in '{Obfuscator.Path(dirPath)}' (Recursive: {recursive}) ...");
            var trackedEvents = await _localFileCrawler.GetCrawledEventsAsync(dirPath, recursive, cToken);
            // An empty crawl returns before the event queue is touched, so nothing is flushed for
            // it.
            if (trackedEvents.Count == 0)
            {
                _logger.Debug($"File crawl completed. No file system events detected. Took: {Stopwatch.GetElapsedTime(crawlStartedStamp).TotalMilliseconds}ms");
                return;
            }

            await _fileSystemEventPersistence.FlushEventQueueEnumerableAsync(trackedEvents, cToken);
            _logger.Debug($"File crawl completed. Generated {trackedEvents.Count} file system event(s). Took: {Stopwatch.GetElapsedTime(crawlStartedStamp).TotalMilliseconds}ms");
            if (trackedEvents.Count > 0)
            {
                // Lists each generated event on its own indented line after the summary line.
                _logger.Debug("\n\t- " + string.Join("\n\t- ", trackedEvents));
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to crawl file system for offline events", ex);
        }
    }

    /// <summary>
    /// Runs the deletion scan through a non-transactional invoke because it only reads.
    /// </summary>
    public async Task<IList<RegistryEntry>> CrawlForDeletedEntriesAsync(CancellationToken cToken)
    {
        try
        {
            var crawlStartedStamp = Stopwatch.GetTimestamp();
            var result = await _dbExecutor.InvokeAsync<IRegistryPersistence, IFileSystemEventPersistence, IList<RegistryEntry>>(
                GetDeletedEntriesForAllTrackedRegistryEntries,
                cToken
            );
            _logger.Debug($"Crawled file system for deleted entries. Detected {result.Count} deletion(s). Took: {Stopwatch.GetElapsedTime(crawlStartedStamp).TotalMilliseconds}ms");
            return result;
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to crawl file system for offline deletion events", ex);
            // On any failure, including cancellation, the caller gets null instead of a list.
            // Callers must check for null as well as for an empty list.
            return null!;
        }
    }

    /// <summary>
    /// Runs inside the transaction opened by RemoveUntrackedRegistryOrphansAsync. It removes each
    /// entry whose file is missing and which has no blocking pending event, one DeleteByIdAsync
    /// call at a time.
    /// </summary>
    private async Task ProcessRemoveUntrackedRegistryOrphansAsync(IRegistryPersistence registryPersistence,
        IFileSystemEventPersistence fileSystemEventPersistence,
        CancellationToken cToken)
    {
        var allEntries = await registryPersistence.LoadAllWithoutBackendConnectionNoTrackingAsync(cToken);
        foreach (var entry in allEntries)
        {
            // Checked once per entry. Cancelling midway makes the exception leave the
            // transactional callback, and the calling method then logs it.
            cToken.ThrowIfCancellationRequested();
            if (_fileUtils.Exists(entry))
            {
                continue;
            }

            // Only pending events sharing no flag bit with CHANGED | ATTRIBUTE_CHANGED block the
            // delete. For example, a missing file whose only queued event is CHANGED is still
            // removed.
            if (await HasAnyPendingFileSystemEventsAsync(fileSystemEventPersistence, entry.FilePath, cToken))
            {
                _logger.Debug("Entry " + entry.LogName + " looks to be orphaned. But still has pending file system events. Won't remove.");
            }
            else
            {
                _logger.Debug("Removing untracked orphaned entry " + entry.LogName + ". It might have been deleted while the client was not running.");
                await registryPersistence.DeleteByIdAsync(entry.Id, cToken);
            }
        }
    }

    /// <summary>
    /// Fixes the excluded-type mask for both registry passes. It reuses the caller's persistence
    /// instance so the check runs on the same database context.
    /// </summary>
    private Task<bool> HasAnyPendingFileSystemEventsAsync(IFileSystemEventPersistence fileSystemEventPersistence,
        string path,
        CancellationToken cToken) => _integrityUtils.HasAnyPendingFileSystemEventsAsync(
        fileSystemEventPersistence,
        path,
        FileSystemEventType.CHANGED | FileSystemEventType.ATTRIBUTE_CHANGED,
        cToken
    );

    /// <summary>
    /// Uses the same existence and pending-event filters as the orphan pass, but on entries that do
    /// have a backend connection. It only collects matches into a new list and deletes nothing.
    /// </summary>
    private async Task<IList<RegistryEntry>> GetDeletedEntriesForAllTrackedRegistryEntries(IRegistryPersistence persistence,
        IFileSystemEventPersistence fileSystemEventPersistence,
        CancellationToken cToken)
    {
        var result = new List<RegistryEntry>();

        var tracked = await persistence.LoadAllWithBackendConnectionNoTrackingAsync(cToken);
        foreach (var entry in tracked)
        {
            cToken.ThrowIfCancellationRequested();

            if (_fileUtils.Exists(entry))
            {
                continue;
            }

            // A matching queued event means the file system event pipeline will still handle the
            // path, so the entry is left out of the candidates.
            if (await HasAnyPendingFileSystemEventsAsync(fileSystemEventPersistence, entry.FilePath, cToken))
            {
                _logger.Debug("Not considering " + entry.LogName + " as a potential deletion because there are file system events queued for it.");
                continue;
            }

            _logger.Debug("Detected possible offline deletion on entry " + entry.LogName);
            result.Add(entry);
        }

        return result;
    }
}
