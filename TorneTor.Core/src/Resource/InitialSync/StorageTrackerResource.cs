/*
 * Starts a storage tracker on one directory, reads the events it recorded, and passes them as one
 * batch to file system event persistence. The result is a success flag, and read failures do not
 * throw. A blank path or a missing directory still throws before the tracker is touched.
 */
using TorneTor.FileSystem.Util;
using TorneTor.FileSystem.Local;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.InitialSync;

public class StorageTrackerResource(
    IStorageTracker storageTracker,
    IFileSystemEventPersistence fileSystemEventPersistence,
    IFileUtils fileUtils)
    : IStorageTrackerResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(StorageTrackerResource));
    private readonly IFileSystemEventPersistence _fileSystemEventPersistence = fileSystemEventPersistence;
    private readonly IStorageTracker _storageTracker = storageTracker;
    private readonly IFileUtils _fileUtils = fileUtils;

    /// <summary>
    /// Returns true when the tracker read completes, with or without events. Returns false on a
    /// buffer overrun or on any other exception, cancellation included.
    /// </summary>
    public async Task<bool> FlushTrackerEventsForDirectoryAsync(string dirPath, CancellationToken cToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dirPath);
        if (!_fileUtils.DirectoryExists(dirPath))
        {
            throw new DirectoryNotFoundException("Directory '" + Obfuscator.Path(dirPath) + "' does not exist.");
        }

        try
        {
            // The tracker must be started on the directory before its events can be read. Both
            // calls sit in the same try block.
            await _storageTracker.StartTrackerAsync(dirPath, cToken);
            // The events are materialised once, so the count, the flush and the joined debug
            // listing all use the same list.
            var trackedEvents = (await _storageTracker.ReadTrackedEventsAsync(cToken)).ToList();
            if (trackedEvents.Count == 0)
            {
                _logger.Debug("Storage tracker read completed. No file system events detected.");
                return true;
            }

            await _fileSystemEventPersistence.FlushEventQueueEnumerableAsync(trackedEvents, cToken);
            _logger.Debug($"Storage tracker read completed. Generated {trackedEvents.Count} file system event(s).");
            if (trackedEvents.Any())
            {
                _logger.Debug("\n\t- " + string.Join("\n\t- ", trackedEvents));
            }

            return true;
        }
        catch (StorageTrackerBufferOverrunException)
        {
            // An overrun returns false without logging, unlike the general catch below.
            return false;
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to fetch offline events from storage tracker", ex);
            return false;
        }
    }
}
