/*
 * Walks one directory, or the whole tree below it, and compares what is on disk with the registry
 * to produce file system events. A regular item the registry doesn't know becomes CREATED. A
 * placeholder whose registry entry records another path or name becomes RENAMED. An out-of-sync
 * file placeholder whose SHA-1 differs from the registry checksum becomes CHANGED. A placeholder
 * is looked up by its identity when it has one and by path otherwise, and a missing identity is
 * written back. Any pending queued event other than a change or attribute change suppresses
 * emission for that path.
 */
using TorneTor.Common.Utils;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Integrity.Utils;
using TorneTor.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.FileSystem.Local;

public class LocalFileCrawler : ILocalFileCrawler
{
    private readonly IDbExecutor _dbExecutor;
    private readonly IFileUtils _fileUtils;
    private readonly IPlaceholderUtils _placeholderUtils;
    private readonly IIntegrityUtils _integrityUtils;
    private readonly IHashingUtils _hashingUtils;
    private readonly ITestFileLockResource _fileLockResource;
    private readonly ILog _logger = LogManager.GetLogger(typeof(LocalFileCrawler));

    public LocalFileCrawler(
        IDbExecutor dbExecutor,
        IFileUtils fileUtils,
        IPlaceholderUtils placeholderUtils,
        IIntegrityUtils integrityUtils,
        IHashingUtils hashingUtils,
        ITestFileLockResource fileLockResource)
    {
        _dbExecutor = dbExecutor;
        _fileUtils = fileUtils;
        _placeholderUtils = placeholderUtils;
        _integrityUtils = integrityUtils;
        _hashingUtils = hashingUtils;
        _fileLockResource = fileLockResource;
    }

    /// <summary>
    /// Throws on a null or blank path, or on a directory that doesn't exist. Otherwise it returns a
    /// list, which is empty rather than null when no entry yields an event.
    /// </summary>
    public async Task<IList<FileSystemEvent>> GetCrawledEventsAsync(
        string directoryPath,
        bool recursive,
        CancellationToken cToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);

        if (!_fileUtils.DirectoryExists(directoryPath))
        {
            throw new ArgumentException($"Directory '{directoryPath.Path()}' not found.");
        }

        var allEvents = new List<FileSystemEvent>();
        string[] fileSystemEntryPaths = recursive
            ? _fileUtils.GetAllFileSystemEntries(directoryPath)
            : _fileUtils.GetFileSystemEntries(directoryPath);
        // Each entry is checked on its own. Any exception, including one raised by cancellation,
        // is logged as a warning, and the loop moves on to the next entry.
        foreach (string entry in fileSystemEntryPaths)
        {
            try
            {
                IList<FileSystemEvent> entryEvents = await CheckFileSystemEntryAsync(entry, cToken);
                // A null result from the checks means "nothing to report" for that entry.
                if (entryEvents != null)
                {
                    allEvents.AddRange(entryEvents);
                }
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to check file system entry '{entry.Path()}' on crawl: {e.Message}");
            }
        }

        return allEvents;
    }

    private Task<IList<FileSystemEvent>> CheckFileSystemEntryAsync(string entryPath, CancellationToken cToken)
    {
        if (entryPath.IsIgnored())
        {
            // ignored by notifier, even if there's a placeholder
            return Task.FromResult<IList<FileSystemEvent>>(null);
        }

        if (!_placeholderUtils.IsPlaceholder(entryPath))
        {
            // file or directory's a regular file or folder
            return CheckNonPlaceholderAsync(entryPath, cToken);
        }

        // file or directory's a placeholder
        return CheckPlaceholderAsync(entryPath, cToken);
    }

    /// <summary>
    /// A regular file or folder that already has a registry entry yields nothing. One with no entry
    /// yields a single CREATED event, unless a created, deleted or renamed event for the path is
    /// already pending.
    /// </summary>
    private async Task<IList<FileSystemEvent>> CheckNonPlaceholderAsync(string entryPath, CancellationToken cToken)
    {
        RegistryEntry registryEntry = await EntryOnPathAsync(entryPath, cToken);
        if (registryEntry != null)
        {
            return null;
        }

        // file or directory's not a placeholder and no registry entry exists
        // might be a newly created file read here -> insert event
        bool hasAnyPendingFsEvent = await HasAnyPendingFileSystemEventsAsync(entryPath, cToken);
        if (hasAnyPendingFsEvent)
        {
            _logger.Debug($"File or directory '{entryPath.Path()}' does not exist in the registry but has file system events pending. Won't emit event for this file system entry.");
            return null;
        }

        // File.Exists is false for a directory, so the target becomes DIRECTORY in that case.
        return [new FileSystemEvent(FileSystemEventType.CREATED, entryPath, File.Exists(entryPath)
            ? EFileSystemEventTarget.FILE
            : EFileSystemEventTarget.DIRECTORY)];
    }

    private async Task<IList<FileSystemEvent>> CheckPlaceholderAsync(string entryPath, CancellationToken cToken)
    {
        CloudFilterAPI.Placeholders.IPlaceholder placeholder = _placeholderUtils.FromPath(entryPath);
        // Excluded placeholders produce no events and no registry lookup.
        if (placeholder.IsExcluded)
        {
            // file system watcher / state / no action
            return null;
        }

        // resolve local path by identity if available aswell
        RegistryEntry registryEntry = await (placeholder.HasIdentity
            ? EntryForIdAsync(placeholder.Identity.ToString(), cToken)
            : EntryOnPathAsync(entryPath, cToken));

        // Reached when the identity or the path has no registry match. The placeholder is left
        // untouched.
        if (registryEntry == null)
        {
            // placeholder has no corresponding registry entry, can't resolve this situation
            _logger.Warn($"Placeholder at '{entryPath.Path()}' has no corresponding registry entry. This situation cannot be resolved.");
            return null;
        }

        if (!placeholder.HasIdentity)
        {
            // found & resolved by path, but missing identity
            _logger.Warn($"Placeholder entry was found by path '{entryPath.Path()}' but was missing an identity. Identity '{registryEntry.Id}' will be set on the placeholder.");
            // Writing the registry Id into the placeholder means later crawls resolve it by
            // identity instead of by path.
            placeholder.Update(registryEntry.Id);
        }

        return await ProcessCheckPlaceholderHasRegistryEntryAsync(registryEntry, entryPath, placeholder, cToken);
    }

    /// <summary>
    /// Changed and attribute-changed events are left out here; any other pending event type
    /// (created, deleted, renamed) stops the crawl from emitting.
    /// </summary>
    private Task<bool> HasAnyPendingFileSystemEventsAsync(string path, CancellationToken cToken) => _integrityUtils
        .HasAnyPendingFileSystemEventsAsync(
            path: path,
            exceptTypeField: FileSystemEventType.CHANGED | FileSystemEventType.ATTRIBUTE_CHANGED,
            cToken: cToken);

    /// <summary>
    /// The path is converted to the internal relative form because the registry's path lookup is
    /// keyed that way. Callers treat a null result as "no entry".
    /// </summary>
    private async Task<RegistryEntry> EntryOnPathAsync(
        string entryPath,
        CancellationToken cToken)
    {
        string relativePath = entryPath.EnsureIsInternalRelativePath();
        return await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((persistence, token) =>
        {
            return persistence.LoadByFilePathAsync(relativePath, token);
        }, cToken);
    }

    /// <summary>
    /// The id passed here is the placeholder identity's string form.
    /// </summary>
    private async Task<RegistryEntry> EntryForIdAsync(
        string registryId,
        CancellationToken cToken)
    {
        return await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
            (persistence, token) => persistence.LoadByIdAsync(registryId, token), cToken);
    }

    /// <summary>
    /// Pending events are checked at both the registry's recorded path and the current path. The
    /// second query runs only when the first finds nothing. Without pending events, this returns
    /// zero, one or two events. A RENAMED event comes first, followed by a CHANGED event at the
    /// current path.
    /// </summary>
    private async Task<IList<FileSystemEvent>> ProcessCheckPlaceholderHasRegistryEntryAsync(
        RegistryEntry entry,
        string entryPath,
        CloudFilterAPI.Placeholders.IPlaceholder placeholder,
        CancellationToken cToken)
    {
        bool hasAnyPendingFsEvent = await HasAnyPendingFileSystemEventsAsync(path: entry.FilePath, cToken: cToken);
        if (!hasAnyPendingFsEvent)
        {
            hasAnyPendingFsEvent = await HasAnyPendingFileSystemEventsAsync(path: entryPath, cToken: cToken);
        }
        if (hasAnyPendingFsEvent)
        {
            _logger.Debug($"Not considering {entry.LogName} as a potential move because there are file system events queued for it.");
            // the file system watcher is expected to handle this case
            // no action for now
            return null;
        }

        var eventList = new List<FileSystemEvent>();

        FileSystemEvent? movedEvent = CheckPlaceholderWasMovedOrRenamed(entry, entryPath);
        if (movedEvent.HasValue)
        {
            eventList.Add(movedEvent.Value);
        }

        FileSystemEvent? changedEvent = await CheckPlaceholderWasChangedAsync(entry, placeholder, entryPath, cToken);
        if (changedEvent.HasValue)
        {
            eventList.Add(changedEvent.Value);
        }

        return eventList;
    }

    /// <summary>
    /// The display name is compared ordinally and case-sensitively, while the path is compared
    /// ignoring case. Example: registry path "Docs/report.txt" with display name "report.txt",
    /// found locally as "...\Docs\Report.txt". The paths match ignoring case, but the names differ,
    /// so a RENAMED event is emitted.
    /// </summary>
    private FileSystemEvent? CheckPlaceholderWasMovedOrRenamed(RegistryEntry entry, string entryPath)
    {
        string entryPathFileName = System.IO.Path.GetFileName(entryPath);
        string entryPathRelative = entryPath.EnsureIsInternalRelativePath();

        if (entry.DisplayName.Equals(entryPathFileName) &&
            entry.FilePath.Equals(entryPathRelative, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        _logger.Debug($"File or folder for entry {entry.LogName} exists locally but @ '{entryPath.Path()}'. Assuming it has been moved.");

        // The old path is the registry path made absolute and the new path is where the item now
        // is. The target follows the registry file type.
        return new FileSystemEvent(
            FileSystemEventType.RENAMED,
            entry.FilePath.EnsureIsAbsolutePath(),
            entryPath,
            entry.FileType.IsFileRepresentation() ? EFileSystemEventTarget.FILE : EFileSystemEventTarget.DIRECTORY);
    }

    private async Task<FileSystemEvent?> CheckPlaceholderWasChangedAsync(
        RegistryEntry entry,
        CloudFilterAPI.Placeholders.IPlaceholder placeholder,
        string entryPath,
        CancellationToken cToken)
    {
        // In-sync placeholders, directories and entries with no stored checksum are never hashed,
        // so they never yield CHANGED.
        if (placeholder.IsInSync ||
            entry.FileType.IsDirectoryRepresentation() ||
            entry.Checksum == null)
        {
            return null;
        }

        // A file locked for reading is not hashed. It is reported as unchanged for this crawl,
        // with a warning.
        if (_fileLockResource.IsLockedForRead(entryPath))
        {
            _logger.Warn($"Cannot fully determine whether {entry.LogName} was changed because the file is locked.");
            return null;
        }

        string localChecksum = await _hashingUtils.CalculateSha1HashWithRetryAsync(entryPath, cToken);
        // A null hash is treated as a failed calculation and the file is treated as unchanged.
        if (localChecksum == null)
        {
            _logger.Warn($"Cannot fully determine whether {entry.LogName} was changed because checksum calculation on the file failed.");
            return null;
        }

        // The checksums are compared ignoring case, so two strings that differ only in letter case
        // count as equal.
        if (string.Equals(localChecksum, entry.Checksum, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        _logger.Debug($"File checksum for entry {entry.LogName} differs from registry checksum. Assuming it has been changed.");

        // The target is always FILE because directories returned earlier.
        return new FileSystemEvent(FileSystemEventType.CHANGED, entryPath, EFileSystemEventTarget.FILE);
    }
}
