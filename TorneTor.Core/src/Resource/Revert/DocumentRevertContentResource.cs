/*
 * Restores a locally modified, hydrated placeholder file to its server version once the user
 * confirms. The local file is first moved to a per-user temp path as a backup. A fresh in-sync
 * placeholder is then created with the server's size and hydrated, and on failure the backup is
 * moved back. Only after that are the registry change type and status reset, the parent pin
 * applied, the shell status refreshed and the backup deleted. Failures are logged and come back as
 * false rather than as exceptions.
 */
using log4net;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Service.Status;
using TorneTor.Utils;

namespace TorneTor.Resource.Revert;

public class DocumentRevertContentResource : IDocumentRevertContentResource
{
    private readonly IFilePinResource _filePinResource;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly IRegistryPersistence _registryPersistence;
    private readonly IFileUtils _fileUtils;
    private readonly IPlaceholderUtils _placeholderUtils;
    private readonly IFileSystemLockResource _fileSystemLockResource;
    private readonly IDocumentRestClient _documentRestClient;
    private readonly ISyncCustomShellStatusService _syncStatusService;

    private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentRevertContentResource));

    public DocumentRevertContentResource(
        IFilePinResource filePinResource,
        IPlaceholderResource placeholderResource,
        IRegistryPersistence registryPersistence,
        IFileUtils fileUtils,
        IDocumentRestClient documentRestClient,
        ISyncCustomShellStatusService syncStatusService,
        IPlaceholderUtils placeholderUtils,
        IFileSystemLockResource fileSystemLockResource)
    {
        _filePinResource = filePinResource;
        _placeholderResource = placeholderResource;
        _registryPersistence = registryPersistence;
        _fileUtils = fileUtils;
        _documentRestClient = documentRestClient;
        _syncStatusService = syncStatusService;
        _placeholderUtils = placeholderUtils;
        _fileSystemLockResource = fileSystemLockResource;
    }

    /// <summary>
    /// This is the interface entry point. It ignores the error code and discards the bool result,
    /// so callers of this overload cannot tell whether the revert happened.
    /// </summary>
    public Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
    {
        return RevertChangeAsync(entry, cToken, notifyUser);
    }

    /// <summary>
    /// Returns true only when the whole revert completes. Each guard below, a declined prompt and
    /// any thrown exception all yield false.
    /// </summary>
    public async Task<bool> RevertChangeAsync(RegistryEntry entry, CancellationToken cToken, bool notifyUser = true)
    {
        if (entry == null)
        {
            _logger.Warn("Cannot revert file. Entry is null.");
            return false;
        }

        try
        {
            var path = DataPathUtils.GetFullPath(entry.FilePath);

            // A path that is not a placeholder was never synced, so there is no server version to
            // restore.
            if (!_placeholderUtils.IsPlaceholder(path))
            {
                if (notifyUser)
                {
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentRevertErrorNotificationNotSynced, entry));
                }

                _logger.Warn($"There is no need to revert file '{Obfuscator.Path(path)}'. It is not a placeholder and was "
                    + "never synced.");
                return false;
            }

            var placeholder = _placeholderUtils.FromPath(path);
            // There is nothing to revert when the placeholder is in sync (no local change) or
            // dehydrated (no local content).
            if (placeholder.IsInSync || !placeholder.IsHydrated)
            {
                if (notifyUser)
                {
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentRevertErrorNotificationNotChanged, entry));
                }

                _logger.Warn($"There is no need to revert file '{Obfuscator.Path(path)}'. It is in-sync or dehydrated.");
                return false;
            }

            // The revert moves the file, so an entry locked for move or rename is refused before
            // anything changes.
            if (_fileSystemLockResource.IsEntryLockedForMoveOrRename(entry))
            {
                if (notifyUser)
                {
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentRevertErrorNotificationInUse, entry));
                }

                _logger.Warn($"Cannot revert file '{Obfuscator.Path(path)}'. It is locked by another process.");
                return false;
            }

            var confirmation = Notifications.ShowQuestionWindow?.Invoke(
                Messages.DocumentRevertQuestionTitle,
                Messages.DocumentRevertQuestionMessage,
                string.Format(Messages.DocumentRevertQuestionDescription, entry.FileName),
                true,
                Messages.DocumentRevertQuestionStateChangeLabel);

            // A null handler or null result counts as declined, because the null-coalesced value is
            // then false.
            if (!(confirmation?.UserConfirmed ?? false))
            {
                _logger.Debug($"User declined to revert entry {entry.LogName}");
                return false;
            }

            // The backup location comes from the user and entry ids. Its directory is created when
            // missing so that the move below can succeed.
            var pathToTempFile = DataPathUtils.GetDocumentTmpPath(entry.UserId, entry.Id);
            string dir = Path.GetDirectoryName(pathToTempFile);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Moves the modified file off the placeholder path. From here until the inner try
            // succeeds, the local edits exist only at the temp path.
            _fileUtils.MoveAndReplaceFile(path, pathToTempFile);

            try
            {
                var metadata = await _documentRestClient.GetDocumentMetadataAsync(entry.UserId, entry.BackendId, cToken);
                // The new placeholder takes its size from the server metadata, not from the local
                // file that was just moved away.
                entry.FileSize = metadata.Size;
                _placeholderResource.CreatePlaceholderForEntry(entry, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
                _placeholderUtils.HydratePlaceholder(placeholder);
            }
            catch (Exception)
            {
                // Rollback: removes anything left at the path, then moves the backup back so the
                // local edits are kept.
                _fileUtils.DeleteFile(path);
                _fileUtils.MoveFile(pathToTempFile, path);
                if (notifyUser)
                {
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentRevertErrorNotification, entry));
                }
                _logger.Warn($"File could not be reverted because placeholder hydration failed '{Obfuscator.Path(DataPathUtils.GetFullPath(entry.FilePath))}'.");
                // The outer handler catches this rethrow, logs it and returns false, so callers
                // never see the exception.
                throw;
            }

            // Registry updates run only after hydration has succeeded. If one of them throws, the
            // outer catch returns false and the backup at the temp path is not deleted.
            await _registryPersistence.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.CHANGED, RegistryChangeType.NONE, cToken);
            // The remove mask is the complement of CHANGE_REVERTED | SERVER_CHANGED, so every
            // other flag is listed for removal. CHANGE_REVERTED and EXISTS_IN_FILE_SYSTEM are the
            // flags added.
            await _registryPersistence.UpdateStatusByIdAsync(entry.Id, ~(RegistryStatus.CHANGE_REVERTED | RegistryStatus.SERVER_CHANGED), RegistryStatus.CHANGE_REVERTED | RegistryStatus.EXISTS_IN_FILE_SYSTEM, cToken);
            await _filePinResource.CheckParentPinnedAndPinAsync(entry, cToken);
            _syncStatusService.UpdateSyncStatusById(entry.Id, nameof(RevertChangeAsync));
            // The backup is deleted last, once the registry and pin state reflect the reverted
            // file.
            _fileUtils.DeleteFile(pathToTempFile);

            _logger.Debug($"File reverted: {Obfuscator.Path(DataPathUtils.GetFullPath(entry.FilePath))}");

            if (notifyUser)
            {
                // Success is reported as a warning toast, unlike the error toasts above.
                Notifications.ShowToast?.Invoke(ToastSettings.EntryWarn(Messages.DocumentRevertedNotification, entry));
            }
        }
        catch (Exception e)
        {
            _logger.Error("Error while reverting changes.", e);
            return false;
        }

        return true;
    }
}
