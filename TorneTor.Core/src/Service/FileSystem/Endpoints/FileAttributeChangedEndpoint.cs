/*
 * Handles attribute-change events for placeholder files and directories. A chain of checks drops
 * events for missing, non-placeholder, excluded or unregistered entries, and postpones events for
 * entries that are still hydrating. The pin and unpin attribute bits are then mapped to registry
 * pin flags and to local hydration or dehydration. Directories only change pin state, and pinning
 * one also pins its children. For files, the placeholder and registry are first brought back in
 * line, the entry is reloaded, and then the attribute change is applied. Conditions that may clear
 * up later throw TemporaryException so that the event is postponed rather than lost.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.FileSystem.Exceptions;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Documents;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Utils;
using log4net;
using Vanara.PInvoke;

namespace TorneTor.Service.FileSystem.Endpoints;

public class FileAttributeChangedEndpoint : IFileSystemEventEndpoint
{
    public FileSystemEventType EndpointType => FileSystemEventType.ATTRIBUTE_CHANGED;

    private readonly IDbExecutor _dbExecutor;
    private readonly IFileUtils _fileUtils;
    private readonly IPlaceholderUtils _placeholderUtils;
    private readonly IPlaceholderInfoStoreResource _placeholderInfoStore;
    private readonly IFileSystemLockResource _fileSystemLockResource;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
    private readonly IDirectoryPinResource _directoryPinResource;
    private readonly IDocumentSyncResource _documentSyncResource;
    private readonly IFileSizeLimitResource _fileSizeLimitResource;
    private readonly IHydrationWarningResource _hydrationWarningResource;

    private readonly ILog _logger = LogManager.GetLogger(typeof(FileAttributeChangedEndpoint));

    public FileAttributeChangedEndpoint(IDbExecutor dbExecutor, IFileUtils fileUtils,
        IPlaceholderResource placeholderResource, ISyncCustomShellStatusService syncCustomShellStatusService,
        IDirectoryPinResource directoryPinResource, IDocumentSyncResource documentSyncResource,
        IPlaceholderUtils placeholderUtils, IPlaceholderInfoStoreResource placeholderInfoStore,
        IFileSystemLockResource fileSystemLockResource, IFileSizeLimitResource fileSizeLimitResource,
        IHydrationWarningResource hydrationWarningResource)
    {
        _dbExecutor = dbExecutor;
        _fileUtils = fileUtils;
        _placeholderResource = placeholderResource;
        _syncCustomShellStatusService = syncCustomShellStatusService;
        _directoryPinResource = directoryPinResource;
        _documentSyncResource = documentSyncResource;
        _placeholderUtils = placeholderUtils;
        _placeholderInfoStore = placeholderInfoStore;
        _fileSystemLockResource = fileSystemLockResource;
        _fileSizeLimitResource = fileSizeLimitResource;
        _hydrationWarningResource = hydrationWarningResource;
    }

    /// <summary>
    /// The checks run in a fixed order, and each failing check logs and returns. The ignored-name
    /// case is the only one that also acts: it turns the path into an ignored placeholder. The
    /// registry lookup needs the internal relative path, not the full event path.
    /// </summary>
    public async Task ProcessEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
    {
        if (!_fileUtils.PathExists(fsEvent.Path))
        {
            _logger.InfoFormat("OnAttributesChanged will be ignored. File system entry '{0}' no longer exists.",
                Obfuscator.Path(fsEvent.Path));
            return;
        }

        if (!_placeholderUtils.IsPlaceholder(fsEvent.Path))
        {
            _logger.InfoFormat("OnAttributesChanged will be ignored. File system entry '{0}' is not a placeholder.",
                Obfuscator.Path(fsEvent.Path));
            return;
        }

        IPlaceholder placeholder = _placeholderUtils.FromPath(fsEvent.Path);

        if (placeholder.IsExcluded)
        {
            _logger.InfoFormat("OnAttributesChanged will be ignored. File system entry '" +
                               Obfuscator.Path(fsEvent.Path) + "' is excluded.");
            return;
        }

        if (FileNameUtils.IsIgnored(fsEvent.Path))
        {
            _logger.InfoFormat("OnAttributesChanged will be ignored. File system entry '" +
                               Obfuscator.Path(fsEvent.Path) +
                               "' matches the ignored name pattern and will be excluded.");
            // Unlike the other early exits, a path with an ignored name is still changed here: it
            // becomes an ignored placeholder before the method returns.
            await _placeholderResource.CreateIgnoredPlaceholderAsync(fsEvent.Path, cToken, true);
            return;
        }

        string relativePath = DataPathUtils.GetInternalRelativePath(fsEvent.Path);
        RegistryEntry entry = await _placeholderResource.GetEntryForPlaceholderAsync(relativePath, cToken);

        if (entry == null)
        {
            _logger.InfoFormat("OnAttributesChanged will be ignored. File system entry '{0}' is not a valid registry entry.",
                Obfuscator.Path(fsEvent.Path));
            return;
        }

        // This throws instead of returning, so the event is postponed, as its message says, rather
        // than dropped.
        if (_placeholderInfoStore.IsHydrating(entry))
        {
            throw new TemporaryException($"Entry {entry.LogName} is currently being hydrated. Postponing event.");
        }

        // The attributes are read once and used by whichever branch runs below.
        FileFlagsAndAttributes attributes = _fileUtils.GetAttributes(fsEvent.Path);

        if (placeholder.Type == PlaceholderType.DIRECTORY)
        {
            await ProcessDirectoryAttributesChanged(entry, attributes, cToken);
        }
        else
        {
            await SyncPlaceholderWithRegistryAsync(entry, placeholder, fsEvent, cToken);
            // The entry is reloaded because SyncPlaceholderWithRegistryAsync may have written new
            // status flags. If the reload finds nothing, the earlier entry is kept, so
            // ProcessFileAttributeChanged always gets a non-null entry.
            entry = await _placeholderResource.GetEntryForPlaceholderAsync(relativePath, cToken) ?? entry;
            await ProcessFileAttributeChanged(entry, placeholder, attributes, cToken);
        }
    }

    /// <summary>
    /// Pinning runs only when the pinned bit is set, the unpinned bit is not, and the entry has a
    /// backend connection. Otherwise a registry Pinned flag is cleared when the pinned bit is gone
    /// or the unpinned bit is set. Example: both bits set gives pinned=true and unhydrated=true, so
    /// the first branch fails and a pinned entry loses Pinned.
    /// </summary>
    private async Task ProcessDirectoryAttributesChanged(RegistryEntry entry, FileFlagsAndAttributes attributes,
        CancellationToken cToken)
    {
        bool pinned = IsAttributeChangePin(attributes);
        bool unhydrated = IsAttributeChangeFreeSpace(attributes);

        if (pinned && !unhydrated && entry.HasBackendConnection)
        {
            await ProcessDirectoryPinStateChangeAsync(entry, cToken);
        }
        else if (entry.IsPinned && (!pinned || unhydrated))
        {
            // Clears only Pinned. PINNED_BY_PARENT_FOLDER stays as it is.
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                (p, token) => p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.Pinned, RegistryStatus.NONE, token), cToken);
        }
    }

    /// <summary>
    /// The pin test runs first, so a file with both the pinned and unpinned bits set is treated as
    /// pinned. "Unpin" means neither bit is set, and free-space means only the unpinned bit is set.
    /// </summary>
    private async Task ProcessFileAttributeChanged(RegistryEntry entry, IPlaceholder placeholder,
        FileFlagsAndAttributes attributes, CancellationToken cToken)
    {
        if (IsAttributeChangePin(attributes))
        {
            if (!placeholder.IsHydrated)
            {
                // A failed hydration has already reset the placeholder pin, so the method returns
                // without setting Pinned in the registry.
                bool successfullyHydrated = await PinHydratePlaceholderAsync(placeholder, entry, cToken);
                if (!successfullyHydrated)
                {
                    return;
                }
            }
            await MarkEntryPinnedAsync(entry, cToken);
        }
        else if (IsAttributeChangeUnpin(attributes))
        {
            await MarkEntryUnpinnedAsync(entry, cToken);
        }
        else if (IsAttributeChangeFreeSpace(attributes))
        {
            await DeHydratePlaceholderAsync(placeholder, entry, cToken);
        }
    }

    /// <summary>
    /// The pinned and pinning checks stop a second event from starting the same directory pin
    /// twice.
    /// </summary>
    private async Task ProcessDirectoryPinStateChangeAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (entry.IsPinned)
        {
            _logger.Debug($"Directory {entry.LogName} won't be pinned. Already pinned.");
            return;
        }

        if (entry.IsPinning)
        {
            _logger.Debug($"Directory {entry.LogName} won't be pinned as it is currently being pinned.");
            return;
        }

        // Folder was pinned afterwards - fetch children
        await _directoryPinResource.PinDirectoryAsync(entry, cToken);

        /**
         * We need to update the sync status of the children. This update is triggered by the database update if a
         * document which was not hydrated is set to PINNED_BY_PARENT_FOLDER. But in this case, the database is not updated
         * so the status must be explicitly updated here.
         */
        await _syncCustomShellStatusService.UpdateSyncStatusForAllChildrenOfAsync(entry, cToken);
    }

    /// <summary>
    /// The write is skipped when the entry is already pinned. Only Pinned is added, and all other
    /// status flags stay as they are.
    /// </summary>
    private Task MarkEntryPinnedAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (entry.IsPinned)
        {
            return Task.CompletedTask;
        }

        return _dbExecutor.ExecuteAsync<IRegistryPersistence>(
            (p, token) => p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.Pinned, token), cToken);
    }

    /// <summary>
    /// Unlike the directory branch, this clears both Pinned and PINNED_BY_PARENT_FOLDER. No
    /// database write happens when the entry is neither pinned nor pinning.
    /// </summary>
    private Task MarkEntryUnpinnedAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (!entry.IsPinned && !entry.IsPinning)
        {
            return Task.CompletedTask;
        }

        return _dbExecutor.ExecuteAsync<IRegistryPersistence>(
            (p, token) => p.UpdateStatusByIdAsync(entry.Id,
                RegistryStatus.Pinned | RegistryStatus.PINNED_BY_PARENT_FOLDER,
                RegistryStatus.NONE, token), cToken);
    }

    private Task MarkEntryDehydratedAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // Returns early when there is nothing to clear. Otherwise it clears the pin flags together
        // with Synced, because a dehydrated file cannot remain pinned.
        if (!entry.IsPinned && !entry.IsHydrated && !entry.IsPinning)
        {
            return Task.CompletedTask;
        }

        return _dbExecutor.ExecuteAsync<IRegistryPersistence>(
            (p, token) => p.UpdateStatusByIdAsync(entry.Id,
                RegistryStatus.Pinned | RegistryStatus.PINNED_BY_PARENT_FOLDER | RegistryStatus.Synced,
                RegistryStatus.NONE, token), cToken);
    }

    /// <summary>
    /// The lock check throws, so the event is retried later. A size-limit or placeholder failure
    /// instead resets the placeholder pin and returns false, which tells the caller not to mark the
    /// entry pinned.
    /// </summary>
    private async Task<bool> PinHydratePlaceholderAsync(IPlaceholder placeholder, RegistryEntry entry, CancellationToken cToken)
    {
        _logger.DebugFormat(
            "Requesting hydration of document: backendId {0}, filename: {1}, entryId: {2}.", entry.BackendId,
            Obfuscator.Path(entry.FilePath), entry.Id);

        if (_fileSystemLockResource.IsEntryLockedForRead(entry))
        {
            throw new TemporaryException($"Won't hydrate {entry.LogName} as the file is currently in use");
        }

        try
        {
            // The size limit is checked before HydratePlaceholder, so a file over the limit is
            // never hydrated.
            _fileSizeLimitResource.ThrowIfExceedsFileSizeLimit(entry.FileSize);
            _placeholderUtils.HydratePlaceholder(placeholder);
            return true;
        }
        catch (FileSizeLimitExceededException ex)
        {
            _logger.Warn($"Won't hydrate {entry.LogName} for pin state change: {ex.Message}");
            await _hydrationWarningResource.WarnFileTooLargeIfNotPinningAsync(entry, ex, cToken);
            _placeholderUtils.ResetPlaceholderPin(placeholder);
            return false;
        }
        catch (PlaceholderException ex)
        {
            _logger.Warn("Failed to hydrate placeholder for pin state change", ex);
            // Reset the pin status so the file is not permanently stuck in a pinned-but-dehydrated state
            _placeholderUtils.ResetPlaceholderPin(placeholder);
            return false;
        }
    }

    /// <summary>
    /// The steps run in order: a file that is not hydrated needs nothing, a file out of sync or
    /// locked for exclusive use throws to retry, and only then is it dehydrated. The registry is
    /// updated only after DehydratePlaceholder returns without throwing.
    /// </summary>
    private Task DeHydratePlaceholderAsync(IPlaceholder placeholder, RegistryEntry entry, CancellationToken cToken)
    {
        if (!placeholder.IsHydrated)
        {
            return Task.CompletedTask;
        }

        _logger.DebugFormat(
            "Requesting dehydration of document: backendId {0}, filename: {1}, entryId: {2}.", entry.BackendId,
            Obfuscator.Path(entry.FilePath), entry.Id);

        if (!placeholder.IsInSync)
        {
            throw new TemporaryException(
                $"Won't dehydrate {entry.LogName} as the file is not in sync. Will try again.");
        }

        if (_fileSystemLockResource.IsEntryLockedForExclusive(entry))
        {
            throw new TemporaryException($"Won't dehydrate {entry.LogName} as the file is currently in use");
        }

        _placeholderUtils.DehydratePlaceholder(placeholder);
        return MarkEntryDehydratedAsync(entry, cToken);
    }

    /// <summary>
    /// The in-sync repair can run together with either later case. The two hydration cases exclude
    /// each other because they need opposite placeholder hydration states, so at most one registry
    /// write happens.
    /// </summary>
    private Task SyncPlaceholderWithRegistryAsync(RegistryEntry entry, IPlaceholder placeholder, FileSystemEvent fsEvent,
        CancellationToken cToken)
    {
        // Only the placeholder is brought in line here. The registry PLACEHOLDER_IN_SYNC flag is the value
        // that wins.
        if (placeholder.IsNotInSync && entry.Status.HasFlag(RegistryStatus.PLACEHOLDER_IN_SYNC))
        {
            _logger.Debug($"Entry {entry.LogName} is in sync but the placeholder is not. Setting placeholder in-sync.");
            _placeholderUtils.SetPlaceholderInSync(placeholder);
        }

        // Example: the placeholder is not hydrated but the entry is. MarkEntryDehydratedAsync then
        // clears Synced and the pin flags in the registry.
        if (!placeholder.IsHydrated && entry.IsHydrated)
        {
            _logger.Debug(
                $"Entry {entry.LogName} is hydrated but the placeholder is not. Removing hydrated status from entry.");
            return MarkEntryDehydratedAsync(entry, cToken);
        }

        // An empty file hydrates without any data transfer, so its registry entry can miss the
        // Synced flag. Only zero-size entries get this repair.
        if (placeholder.IsHydrated && entry.FileSize == 0 && !entry.IsHydrated)
        {
            return HandleEmptyEntryPlaceholderHydrationMismatch(fsEvent, entry, cToken);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The size is read again from disk rather than trusting the registry. A missing file only
    /// logs. A non-empty file only gets Synced added. An empty file is marked hydrated with a
    /// recalculated checksum.
    /// </summary>
    private async Task HandleEmptyEntryPlaceholderHydrationMismatch(FileSystemEvent fsEvent, RegistryEntry entry,
        CancellationToken cToken)
    {
        string path = DataPathUtils.GetFullPath(entry);

        if (!_fileUtils.FileExists(path))
        {
            _logger.Warn($"Entry {entry.LogName} no longer exists on the file system.");
            return;
        }

        // Example: the registry has FileSize 0 but the file on disk holds 1024 bytes. Only Synced
        // is added, and the registry size is not changed here.
        long size = _fileUtils.GetFileSize(path);
        if (size != 0)
        {
            _logger.Debug($"Entry {entry.LogName} is empty in registry but the file is not. Only marking entry as hydrated.");
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                (persistence, token) => persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.Synced, token), cToken);
            return;
        }

        _logger.Debug($"Entry {entry.LogName} was missing hydrated registry status but the placeholder was hydrated. This might happen when hydrating empty files. Will recalculate checksum and mark entry as hydrated and in-sync.");

        // Size is always 0 when this call is reached. A false result throws so the event is
        // postponed.
        if (!await _documentSyncResource.MarkDocumentAsHydratedAndRecalculateChecksumAsync(fsEvent.Path, entry.Id, size, cToken))
        {
            throw new TemporaryException("Failed to process attribute changed event at this point because the file to be marked as hydrated is likely locked.");
        }
    }

    /// <summary>
    /// Any bit of FILE_ATTRIBUTE_PINNED counts as a pin request.
    /// </summary>
    private bool IsAttributeChangePin(FileFlagsAndAttributes attributes)
    {
        return (attributes & FileFlagsAndAttributes.FILE_ATTRIBUTE_PINNED) != 0;
    }

    private bool IsAttributeChangeFreeSpace(FileFlagsAndAttributes attributes)
    {
        return (attributes & FileFlagsAndAttributes.FILE_ATTRIBUTE_UNPINNED) != 0;
    }

    /// <summary>
    /// Unpin is not a separate bit: it is inferred when neither the pinned nor the unpinned bit is
    /// present.
    /// </summary>
    private bool IsAttributeChangeUnpin(FileFlagsAndAttributes attributes)
    {
        return !IsAttributeChangePin(attributes) && !IsAttributeChangeFreeSpace(attributes);
    }
}
