/*
 * Resolves a conflict by keeping both versions: the local file is renamed to a name the user
 * picks, and the original entry receives the remote version. ResolveAsync asks for the name, runs
 * the checks and downloads the remote version. It moves the local file only after the download
 * succeeds, so any earlier exit leaves the disk as it was. If applying the remote version throws,
 * the move is undone and the file is converted back into an in-sync placeholder, and then the
 * exception goes on to ResolveAsync's catch, which logs it, shows an error toast and returns
 * false. On success a Created event for the renamed copy is stored.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents.Conflict;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using log4net;
using Ninject;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Vanara.PInvoke;

namespace TorneTor.Resource.Documents.Conflict
{
    public class KeepBothConflictResolver : IKeepBothConflictResolver
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(KeepBothConflictResolver));
        
        private readonly IFileUtils _fileUtils;
        private readonly IRemoteConflictVersionDownloader _previewDownloader;
        private readonly IFileSystemLockResource _fileSystemLockResource;
        private readonly IRemoteConflictResolver _remoteConflictResolver;
        private readonly IFileSystemEventPersistence _fsEventPersistence;
        private readonly IPlaceholderUtils _placeholderUtils;
        private readonly IPlaceholderResource _placeholderResource;

        [Inject]
        public KeepBothConflictResolver(
            IFileUtils fileUtils,
            IRemoteConflictVersionDownloader previewDownloader,
            IFileSystemLockResource fileSystemLockResource,
            IRemoteConflictResolver remoteConflictResolver,
            IFileSystemEventPersistence fsEventPersistence,
            IPlaceholderUtils placeholderUtils,
            IPlaceholderResource placeholderResource)
        {
            _fileUtils = fileUtils;
            _previewDownloader = previewDownloader;
            _fileSystemLockResource = fileSystemLockResource;
            _remoteConflictResolver = remoteConflictResolver;
            _fsEventPersistence = fsEventPersistence;
            _placeholderUtils = placeholderUtils;
            _placeholderResource = placeholderResource;
        }

        public async Task<bool> ResolveAsync(RegistryEntry entry, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(entry, nameof(entry));

            try
            {
                // The dialog edits only the base name, and the extension is added back below, so
                // "Report.docx" with the input "Report local" becomes "Report local.docx".
                string entryNameWithoutExtension = Path.GetFileNameWithoutExtension(entry.DisplayName);

                // The validator rejects blank input and the current base name in any casing, so
                // "report" for "Report.docx" cannot be confirmed.
                InputDialogResult inputResult = Notifications.ShowInputWindow?.Invoke(
                    Messages.ConfirmResolveConflict,
                    Messages.ConfirmKeepBothVersionsMessage,
                    Messages.ConfirmKeepBothVersionsDescription,
                    entryNameWithoutExtension,
                    (value) => !string.IsNullOrWhiteSpace(value) &&
                        !value.Equals(entryNameWithoutExtension, StringComparison.OrdinalIgnoreCase));

                // A null result, as when no input window handler is set, counts as a cancel.
                if (inputResult?.UserConfirmed != true)
                {
                    return false;
                }

                string newLocalNameWithExtension = inputResult.UserInput + Path.GetExtension(entry.DisplayName);
                
                // These checks run only once the new name is known, because the first check needs
                // it. Any check that fails has already shown its own toast.
                if (!await ValidateCanContinueResolveAsync(entry, newLocalNameWithExtension, cToken))
                {
                    return false;
                }

                _logger.Debug($"Trying to resolve conflict on {entry.LogName} with both the local and remote version. Local changes will be saved to '{Obfuscator.Path(newLocalNameWithExtension)}'.");
                ConflictDownloadItem conflictDownloadItem = await _previewDownloader.
                    DownloadRemoteConflictVersionAsync(entry, cToken);

                // This return comes before any rename, so the local document keeps its original
                // name.
                if (!conflictDownloadItem.WasDownloaded)
                {
                    return false;
                }
                
                // The rename comes before the remote version is applied. If applying it fails, the
                // rollback inside the next call moves the file back.
                string newLocalPath = RenameLocallyChangedDocument(entry, newLocalNameWithExtension);

                await UseRemoteVersionForOriginalOrRollBackAsync(entry, conflictDownloadItem, newLocalNameWithExtension, cToken);
                
                // Stored last, so the event is added only when the remote version was applied
                // without throwing.
                await EmitCreationEventForNewLocalCopyAsync(newLocalPath, cToken);

                return true;
            }
            catch (Exception e)
            {
                // Catches failures from every step, including the exception rethrown after a
                // rollback, so callers only ever see true or false.
                _logger.Error($"Failed to resolve conflict with both on {entry.LogName}.", e);
                
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(
                        Messages.DocumentResolveConflictWithBothErrorNotification,
                        entry
                ));

                return false;
            }
        }

        /// <summary>
        /// Builds the new path in the same directory as the entry's full path, moves the file there
        /// and returns that path. If the moved file is still a placeholder it is reverted, so the
        /// renamed copy stops being a placeholder.
        /// </summary>
        private string RenameLocallyChangedDocument(RegistryEntry entry, string newDocumentName)
        {
            string currentFullPath = DataPathUtils.GetFullPath(entry);
            string directory = Path.GetDirectoryName(currentFullPath)!;
            string newFullPath = Path.Combine(directory, newDocumentName);

            _fileUtils.MoveFile(currentFullPath, newFullPath);

            if (_placeholderUtils.IsPlaceholder(newFullPath))
            {
                var newLocalPlaceholder = Placeholder.FromEntry(newFullPath);

                _placeholderUtils.RevertPlaceholder(newLocalPlaceholder);
            }

            return newFullPath;
        }

        /// <summary>
        /// Rethrows after the rollback so that ResolveAsync's catch still reports the failure. If
        /// the rollback itself throws, that exception replaces the first one.
        /// </summary>
        private async Task UseRemoteVersionForOriginalOrRollBackAsync(RegistryEntry entry, ConflictDownloadItem conflictDownloadItem, string newDocumentName, CancellationToken cToken)
        {
            try
            {
                await _remoteConflictResolver.ResolveConflictAsync(entry, conflictDownloadItem, cToken);
            }
            catch(Exception e)
            {
                _logger.Error($"Something went wrong while using remote version. Will roll back local move.", e);
                await RollbackLocallyChangedDocumentMoveAsync(entry, newDocumentName, cToken);
                throw;
            }
         }

        /// <summary>
        /// Rebuilds the renamed path exactly as RenameLocallyChangedDocument does, so the file is
        /// moved back from the same place. It is then converted to a placeholder with
        /// CF_CONVERT_FLAG_MARK_IN_SYNC, restoring the placeholder state that the rename may have
        /// reverted.
        /// </summary>
        private Task RollbackLocallyChangedDocumentMoveAsync(RegistryEntry entry, string newDocumentName, CancellationToken cToken)
        {
            string currentFullPath = DataPathUtils.GetFullPath(entry);
            string directory = Path.GetDirectoryName(currentFullPath)!;
            string newFullPath = Path.Combine(directory, newDocumentName);

            _fileUtils.MoveFile(newFullPath, currentFullPath);

            return _placeholderResource.ConvertEntryToPlaceholderAsync(entry, CldApi.CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC, cToken);
        }

        private Task EmitCreationEventForNewLocalCopyAsync(string newLocalPath, CancellationToken cToken)
        {
            FileSystemEvent createdEvent = FileSystemEvent.Created(newLocalPath);
            return _fsEventPersistence.AddEventAsync(createdEvent, cToken);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: the new name must be free, the local
        /// file must not be locked for move or rename, and no file in the conflict directory may be
        /// locked for delete. Each failing check shows its own toast.
        /// </summary>
        private async Task<bool> ValidateCanContinueResolveAsync(RegistryEntry entry, string newLocalName, CancellationToken cToken)
        {
            if (ValidateNewLocalNameExists(entry, newLocalName))
            {
                return false;
            }

            if (ValidateLocalVersionLocked(entry))
            {
                return false;
            }

            string conflictDirectory = DataPathUtils.GetDocumentConflictDirectory(entry);

            if (await _fileSystemLockResource.IsAnyChildLockedForDeleteAsync(conflictDirectory, cToken))
            {
                _logger.Warn($"Failed to resolve conflict with remote on {entry.LogName}. Because a file in the temporary directory '{Obfuscator.Path(conflictDirectory)}' is locked.");

                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(
                        Messages.DocumentResolveConflictWithErrorNotificationTmpLocked,
                        entry
                ));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the name is already taken, which stops the resolve. The candidate path
        /// combines the directory of entry.FilePath with the new name and resolves it through
        /// DataPathUtils.GetFullPath.
        /// </summary>
        private bool ValidateNewLocalNameExists(RegistryEntry entry, string newLocalName)
        {
            string newLocalPath = DataPathUtils.GetFullPath(Path.Combine(Path.GetDirectoryName(entry.FilePath), newLocalName));

            if (_fileUtils.FileExists(newLocalPath))
            {
                _logger.Warn($"Failed to resolve conflict with both on {entry.LogName}. Because the chosen new local file name already exists @ '{Obfuscator.Path(newLocalPath)}'.");
                
                Notifications.ShowToast?.Invoke(ToastSettings.EntryWarn(
                        string.Format(Messages.DocumentResolveConflictWithBothErrorNotificationNewLocalAlreadyExists, newLocalName),
                        entry
                ));
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the entry is locked for move or rename, because that lock would block
        /// the rename step.
        /// </summary>
        private bool ValidateLocalVersionLocked(RegistryEntry entry)
        {
            if (!_fileSystemLockResource.IsEntryLockedForMoveOrRename(entry))
            {
                return false;
            }

            _logger.Warn($"Failed to resolve conflict with remote on {entry.LogName}. Because the file is locked.");

            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(
                    Messages.DocumentResolveConflictWithBothErrorNotificationLocalLocked,
                    entry
            ));

            return true;
        }
    }
}
