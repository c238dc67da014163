/*
 * Handles content-change events by matching each event to its registry entry and recording the
 * change. The entry is found by path, or, when the path is gone, by the event's placeholder id, in
 * which case the event path is rewritten to the entry's current location. Directories and
 * non-document entries only get a status update. Documents must pass lock, hydration and checksum
 * checks before the new size and the CHANGED marker are written in one transaction. Each handled
 * case ends in ConcludeFileChangeAsync, and only a written file change raises a sync event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Exceptions;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Util;
using TorneTor.FileSystem.Resources;
using TorneTor.Resource;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;

namespace TorneTor.Service.FileSystem.Endpoints;

public class FileChangedEndpoint : IFileSystemEventEndpoint
{
    public FileSystemEventType EndpointType => FileSystemEventType.CHANGED;

    private readonly IFileUtils _fileUtils;
    private readonly IDbExecutor _dbExecutor;
    private readonly IPlaceholderUtils _placeholderUtils;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
    private readonly ISyncCustomShellStatusService _syncStatusService;
    private readonly IPlaceholderInfoStoreResource _placeholderInfoStore;
    private readonly IRegistryEntryResource _registryEntryResource;
    private readonly IFileSystemLockResource _fileSystemLockResource;

    private readonly ILog _logger = LogManager.GetLogger(typeof(FileChangedEndpoint));

    public FileChangedEndpoint(IFileUtils fileUtils, IDbExecutor dbExecutor, IPlaceholderUtils placeholderUtils,
        IPlaceholderResource placeholderResource, IPlaceholderIntegrityResource placeholderIntegrityResource,
        ISyncCustomShellStatusService syncStatusService, IPlaceholderInfoStoreResource placeholderInfoStore,
        IRegistryEntryResource registryEntryResource, IFileSystemLockResource fileSystemLockResource)
    {
        _fileUtils = fileUtils;
        _dbExecutor = dbExecutor;
        _placeholderUtils = placeholderUtils;
        _placeholderResource = placeholderResource;
        _placeholderIntegrityResource = placeholderIntegrityResource;
        _syncStatusService = syncStatusService;
        _placeholderInfoStore = placeholderInfoStore;
        _registryEntryResource = registryEntryResource;
        _fileSystemLockResource = fileSystemLockResource;
    }

    /// <summary>
    /// The entry may be resolved early through the identity lookup; otherwise it is looked up by
    /// path after the ignore checks. Error-status entries skip the change but still refresh
    /// integrity and sync status.
    /// </summary>
    public async Task ProcessEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
    {
        RegistryEntry entry = null;

        if (!_fileUtils.PathExists(fsEvent.Path))
        {
            entry = await TryFindEntryViaIdentity(fsEvent, cToken);
            if (entry == null)
            {
                _logger.Info(
                    $"File change will be ignored. File '{Obfuscator.Path(fsEvent.Path)}' does not exist and no registry entry found for identity '{fsEvent.PlaceholderId}'.");
                return;
            }

            // The event path is rewritten here so that the ignore checks and the sync event below
            // see the entry's current location.
            fsEvent.Path = DataPathUtils.GetFullPath(entry.FilePath);
            _logger.Debug("Entry not found on change at given path but we found the entry via its identity @ \"" +
                          Obfuscator.Path(fsEvent.Path) + "\". Using this path instead.");
        }

        if (TestIsIgnored(fsEvent))
        {
            return;
        }

        // The entry is already set when it was found through its identity, so the path lookup only
        // runs when the event path exists.
        if (entry == null)
        {
            string relativePath = DataPathUtils.GetInternalRelativePath(fsEvent.Path);
            entry = await _placeholderResource.GetEntryForPlaceholderAsync(relativePath, cToken);

            if (entry == null)
            {
                _logger.InfoFormat("Change in file detected which could not be found in the registry: {0} -> ignore",
                    Obfuscator.Path(fsEvent.Path));
                return;
            }
        }

        // Any entry whose FileType is not a document takes the directory route, even when the
        // event targets a file.
        if (!entry.FileType.IsDocument() || fsEvent.Target == EFileSystemEventTarget.DIRECTORY)
        {
            await HandleDirectoryChangedAsync(entry, cToken);
            return;
        }

        if (entry.IsStatusError)
        {
            _logger.Info($"Change in file {entry.LogName} detected containing error status {entry.Status}. Ignoring change.");
            // We need to update the sync status for unknown states in case the user used the restore functionality in the web app
            await ConcludeFileChangeAsync(entry, cToken);
            return;
        }

        if (!ShouldHandleFileChangedEventForEntry(entry))
        {
            return;
        }

        if (!await HandleFileChangeAsync(entry, cToken))
        {
            return;
        }

        Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromLocalChange(entry, fsEvent));
        _logger.Debug($"File {entry.LogName} has changed.");
    }

    /// <summary>
    /// Returns true only when the change was written to the registry. It returns false for an
    /// unhydrated placeholder or an unchanged checksum, and throws TemporaryException for a locked
    /// file, a hydration in progress or a missing path.
    /// </summary>
    private async Task<bool> HandleFileChangeAsync(RegistryEntry entry, CancellationToken cToken)
    {
        try
        {
            if (_fileSystemLockResource.IsEntryLockedForRead(entry))
            {
                throw new TemporaryException($"File {entry.LogName} is locked");
            }

            if (_placeholderInfoStore.IsHydrating(entry))
            {
                throw new TemporaryException($"File {entry.LogName} is currently being hydrated. Postponing event.");
            }

            // An unhydrated placeholder has no local content, so there is nothing to compare
            // against.
            if (_placeholderUtils.IsPlaceholder(entry.FilePath) && !entry.IsHydrated)
            {
                _logger.Debug($"File {entry.LogName} is not hydrated. Ignoring change.");
                return false;
            }

            if (!await IsChangedAsync(entry, cToken))
            {
                _logger.Info($"Change in file {entry.LogName} detected but content (checksum) was not actually changed -> ignore");
                // The integrity check still runs when the content is unchanged, so placeholder
                // state is checked even for an event that is otherwise dropped.
                await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
                return false;
            }

            await HandleFileWrittenAsync(entry, cToken);
        }
        catch (Exception e) when (e is System.IO.FileNotFoundException or System.IO.DirectoryNotFoundException or PathNotFoundException)
        {
            // Path-not-found errors become TemporaryException, so the event is postponed instead
            // of failing.
            throw new TemporaryException("File or directory not found. It might have been moved. Postponing event.", e);
        }

        return true;
    }

    /// <summary>
    /// Returns null when the event carries no placeholder id. Otherwise the entry is loaded by that
    /// id.
    /// </summary>
    private Task<RegistryEntry> TryFindEntryViaIdentity(FileSystemEvent fsEvent, CancellationToken cToken)
    {
        if (!fsEvent.HasPlaceholderId)
        {
            return Task.FromResult<RegistryEntry>(null);
        }

        return _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) => p.LoadByIdAsync(fsEvent.PlaceholderId, token), cToken);
    }

    private bool TestIsIgnored(FileSystemEvent fsEvent)
    {
        if (_placeholderUtils.IsPlaceholder(fsEvent.Path) && _placeholderUtils.FromPath(fsEvent.Path).IsExcluded)
        {
            _logger.Debug("File change will be ignored. File '" + Obfuscator.Path(fsEvent.Path) + "' is excluded.");
            return true;
        }

        if (FileNameUtils.IsIgnored(fsEvent.Path))
        {
            _logger.Debug("File change will be ignored. File '" + Obfuscator.Path(fsEvent.Path) +
                          "' path matches the ignore pattern.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// A change is skipped when the entry has no backend connection, or when its change type
    /// already holds CHANGED or DELETED, which stops the same change from being recorded twice.
    /// </summary>
    private bool ShouldHandleFileChangedEventForEntry(RegistryEntry entry)
    {
        if (entry == null)
        {
            _logger.Info("Change in file '" + Obfuscator.Path(entry.FilePath) + "' detected which could not be found in the registry -> ignore");
            return false;
        }

        if (!entry.HasBackendConnection)
        {
            _logger.Info("Change in file '" + Obfuscator.Path(entry.FilePath) + "' detected without backendId. This file needs an initial sync first -> ignore");
            return false;
        }

        if (entry.ChangeType.HasFlag(RegistryChangeType.CHANGED))
        {
            _logger.Info(
                $"File '{Obfuscator.Path(entry.FilePath)}' has '{entry.ChangeType}' change type set in registry. It might have been already processed as changed -> ignore");
            return false;
        }

        if (entry.ChangeType.HasFlag(RegistryChangeType.DELETED))
        {
            _logger.Info(
                $"File '{Obfuscator.Path(entry.FilePath)}' has '{entry.ChangeType}' change type set in registry. It might have been deleted -> ignore");
            return false;
        }

        return true;
    }

    private Task<bool> IsChangedAsync(RegistryEntry registryEntry, CancellationToken cToken)
    {
        // Entries without checksum always seem to be changed
        if (registryEntry.Checksum == null)
        {
            return Task.FromResult(true);
        }

        return _registryEntryResource.HasChecksumChangedAsync(registryEntry, cToken);
    }

    private async Task HandleFileWrittenAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // The size is read from disk first, so the database write below stores the new size.
        entry.FileSize = _fileUtils.GetFileSize(DataPathUtils.GetFullPath(entry));
        // Both updates run in one transaction. DELETED is cleared and CHANGED is set on the change
        // type, the new size is stored, PLACEHOLDER_IN_SYNC, ERROR and ERROR_HASH are cleared, and
        // Synced and UPDATED are set, as the in-memory updates below mirror.
        await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (p, token) =>
        {
            await p.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.DELETED, RegistryChangeType.CHANGED, token);
            await p.UpdateEntryFileSizeByIdAsync(entry.Id, entry.FileSize,
                RegistryStatus.PLACEHOLDER_IN_SYNC | RegistryStatus.ERROR | RegistryStatus.ERROR_HASH
                , RegistryStatus.Synced | RegistryStatus.UPDATED, token);
        }, cToken);

        // Set properties of entry object so subsequent functions work correct
        entry.ChangeType |= RegistryChangeType.CHANGED;
        entry.ChangeType &= ~RegistryChangeType.DELETED;
        entry.Status &= ~(RegistryStatus.PLACEHOLDER_IN_SYNC | RegistryStatus.ERROR | RegistryStatus.ERROR_HASH);
        entry.Status |= RegistryStatus.Synced | RegistryStatus.UPDATED;

        await ConcludeFileChangeAsync(entry, cToken);
    }

    /// <summary>
    /// UPDATED is added and CHANGED and DELETED are cleared in one transaction. Only the change
    /// type is mirrored on the in-memory entry.
    /// </summary>
    private async Task HandleDirectoryChangedAsync(RegistryEntry entry, CancellationToken cToken)
    {
        await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (p, token) =>
        {
            await p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.UPDATED, token);
            await p.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.CHANGED | RegistryChangeType.DELETED, RegistryChangeType.NONE, token);
        }, cToken);

        // Set properties of entry object so subsequent functions work correct
        entry.ChangeType &= ~(RegistryChangeType.CHANGED | RegistryChangeType.DELETED);

        await ConcludeFileChangeAsync(entry, cToken);
    }

    /// <summary>
    /// The placeholder integrity check runs first, and the shell sync status is refreshed after it
    /// for the same entry id.
    /// </summary>
    private async Task ConcludeFileChangeAsync(RegistryEntry entry, CancellationToken cToken)
    {
        await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
        _syncStatusService.UpdateSyncStatusById(entry.Id);
    }
}
