/*
 * Replaces a conflicted local document with its latest remote version after the user confirms.
 * ResolveAsync asks for confirmation and has the downloader fetch the remote version into a
 * temporary conflict file. It then checks that neither the document nor the conflict directory is
 * locked, and hands over to ResolveConflictAsync. That method moves the temporary file into the
 * sync folder, renaming the entry when the remote name differs, and turns it into a placeholder
 * marked in sync. It then deletes the conflict files, hashes the result and updates the registry
 * in one transaction. Any exception in ResolveAsync is logged, shown as an error toast and turned
 * into false.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Service.Status;
using TorneTor.Utils;
using log4net;
using Ninject;
using Vanara.PInvoke;

namespace TorneTor.Resource.Documents.Conflict
{
    public class RemoteConflictResolver : IRemoteConflictResolver
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(RemoteConflictResolver));
        private readonly IDbExecutor _dbExecutor;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatus;
        private readonly IHashingUtils _hashingUtils;
        private readonly IRemoteConflictVersionDownloader _previewDownloader;
        private readonly IPlaceholderResource _placeholderResource;
        private readonly IFileUtils _fileUtils;
        private readonly IFileSystemLockResource _fileSystemLockResource;
        private readonly IFileSystemResource _fileSystemResource;

        [Inject]
        public RemoteConflictResolver(
            IDbExecutor dbExecutor,
            ISyncCustomShellStatusService syncCustomShellStatus,
            IHashingUtils hashingUtils,
            IRemoteConflictVersionDownloader previewDownloader,
            IPlaceholderResource placeholderResource,
            IFileUtils fileUtils,
            IFileSystemLockResource fileSystemLockResource,
            IFileSystemResource fileSystemResource)
        {
            _dbExecutor = dbExecutor;
            _syncCustomShellStatus = syncCustomShellStatus;
            _hashingUtils = hashingUtils;
            _previewDownloader = previewDownloader;
            _placeholderResource = placeholderResource;
            _fileUtils = fileUtils;
            _fileSystemLockResource = fileSystemLockResource;
            _fileSystemResource = fileSystemResource;
        }

        /// <summary>
        /// Returns true only when every step succeeded. Cancellation by the user, no download, a
        /// lock or any exception all return false, and only the exception path shows an error toast
        /// from here.
        /// </summary>
        public async Task<bool> ResolveAsync(RegistryEntry entry, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(entry);

            try
            {
                if (!UserConfirmsConflictResolve(entry))
                {
                    return false;
                }

                _logger.Debug("Trying to resolve conflict on " + entry.LogName + " with remote version.");
                // Downloading comes before the lock checks, so a locked file can still leave a
                // downloaded temporary copy behind.
                var downloadInfo = await _previewDownloader.DownloadRemoteConflictVersionAsync(entry, cToken);

                if (!downloadInfo.WasDownloaded)
                {
                    return false;
                }

                if (!await ValidateCanContinueResolveAsync(entry, cToken))
                {
                    return false;
                }

                await ResolveConflictAsync(entry, downloadInfo, cToken);

                // The success toast is only shown when a handler is registered, as with every
                // Notifications delegate here.
                Notifications.ShowToast?.Invoke(ToastSettings.EntryInfo(Messages.DocumentResolveConflictWithRemoteNotification, entry, Messages.ConfirmResolveConflict));
                return true;
            }
            catch (Exception e)
            {
                _logger.Error("Failed to resolve conflict with remote on " + entry.LogName + ".", e);
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentResolveConflictWithRemoteErrorNotification, entry));
                return false;
            }
        }

        /// <summary>
        /// Only an explicit "no" cancels. With no question window registered, or a result without
        /// UserConfirmed, the ?? true treats it as confirmed.
        /// </summary>
        private bool UserConfirmsConflictResolve(RegistryEntry entry)
        {
            var confirmResolveResult = Notifications.ShowQuestionWindow?.Invoke(
                Messages.ConfirmResolveConflict,
                Messages.ConfirmApplyRemoteChangesTitle,
                Messages.ConfirmApplyRemoteChangesDescription,
                true,
                Messages.ConfirmApplyRemoteChangesStateChangeLabel);
            if (!(confirmResolveResult?.UserConfirmed ?? true))
            {
                _logger.Debug("User canceled resolving conflict with remote on " + entry.LogName + ".");
                return false;
            }

            return true;
        }

        private async Task<bool> ValidateCanContinueResolveAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // The document itself must be free, because it may be overwritten or renamed.
            if (_fileSystemLockResource.IsEntryLockedForMoveOrRename(entry))
            {
                _logger.Warn("Failed to resolve conflict with remote on " + entry.LogName + ". Because the file is locked.");
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentResolveConflictWithRemoteErrorNotificationLocked, entry));
                return false;
            }

            // check if we can move the file to its original location
            var conflictDirectory = DataPathUtils.GetDocumentConflictDirectory(entry);
            // The temporary file is moved out of this directory and the conflict files are deleted
            // later, so any locked child would make that fail.
            if (await _fileSystemLockResource.IsAnyChildLockedForDeleteAsync(conflictDirectory, cToken))
            {
                _logger.Warn(
                    $"Failed to resolve conflict with remote on {entry.LogName}. Because a file in the temporary directory '{Obfuscator.Path(conflictDirectory)}' is locked.");
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentResolveConflictWithErrorNotificationTmpLocked, entry));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Has no exception handling of its own; ResolveAsync catches what it throws.
        /// </summary>
        public async Task ResolveConflictAsync(RegistryEntry entry, ConflictDownloadItem conflictDownloadItem, CancellationToken cToken)
        {
            var targetPath = entry.FilePath.GetFullPath();

            // The rename happens only when the remote name is non-empty and differs from the local
            // file name. For example, local a.docx and remote b.docx move the temp file to the
            // b.docx path and delete a.docx.
            if (conflictDownloadItem.RemoteName.IsNotNullOrEmpty() && conflictDownloadItem.RemoteName != entry.FileName)
            {
                // Captured before targetPath is reassigned inside the callback, so the old file
                // can still be deleted.
                var originalPath = targetPath;
                await _fileSystemResource.RenameEntryAsync(e =>
                    {
                        // Updating targetPath here makes the later checksum read the renamed file.
                        targetPath = e.GetFullPath();
                        MoveTmpConflictFileToSyncDir(conflictDownloadItem.TmpPath, targetPath);
                        _fileUtils.DeleteFile(originalPath);
                    },
                    entry, conflictDownloadItem.RemoteName, cToken);
            }
            else
            {
                // Same name: the temporary file simply replaces the local file in place.
                MoveTmpConflictFileToSyncDir(conflictDownloadItem.TmpPath, targetPath);
            }


            // Conversion needs the new content in place, and the conflict files are only deleted
            // after it.
            await _placeholderResource.ConvertEntryToPlaceholderAsync(entry, CldApi.CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC, cToken);
            _fileUtils.DeleteConflictFiles(entry);

            // Hashes the final location, which is the renamed path when a rename happened.
            var checkSum = await _hashingUtils.CalculateSha1HashAsync(targetPath, cToken);
            await ResolveInRegistryAsync(entry, checkSum, conflictDownloadItem.RemoteVersion, cToken);

            _syncCustomShellStatus.UpdateSyncStatusById(entry.Id, nameof(ResolveConflictAsync));
        }

        private void MoveTmpConflictFileToSyncDir(string tmpConflictFilePath, string syncDirTargetPath)
        {
            // The FileInfo loads its state when IsReadOnly is read, before the move. Its Exists
            // therefore tells whether a file was at the target before the move, and isReadonly is
            // that file's read-only flag.
            var localInfo = new FileInfo(syncDirTargetPath);
            var isReadonly = localInfo.IsReadOnly;
            _fileUtils.MoveAndReplaceFile(tmpConflictFilePath, syncDirTargetPath);
            if (localInfo.Exists)
            {
                localInfo.IsReadOnly = isReadonly; // backup file is read only, restore file to be non read only
            }
        }

        /// <summary>
        /// Both updates share one transaction, so the change type, checksum, remote version and
        /// status flags are committed together or not at all.
        /// </summary>
        private async Task ResolveInRegistryAsync(RegistryEntry entry, string newChecksum, long newVersion, CancellationToken cToken)
        {
            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (p, token) =>
                {
                    await p.UpdateChangeTypeByIdAsync(entry.Id, Model.Registry.RegistryChangeType.CHANGED, Model.Registry.RegistryChangeType.NONE, token);
                    await p.UpdateEntryByIdAsync(entry.Id, newChecksum, newVersion,
                        Model.Registry.RegistryStatus.IS_PLACEHOLDER | Model.Registry.RegistryStatus.Pinned
                        | Model.Registry.RegistryStatus.Download | Model.Registry.RegistryStatus.Conflict, token);
                },
                cToken);
        }
    }
}
