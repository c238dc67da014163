/*
 * Decides at client startup whether the sync base directory is usable, and returns false when
 * startup should stop. PromptInitialSyncDirSelectionAsync is the entry point. While the
 * DontShowDataPathWindowAutomatically flag is unset, it takes either the path fixed by
 * OVERRIDE_BASE_DIR_PATH or the one chosen in the data path window, validates and creates it, then
 * sets the flag. Once the flag is set, it only checks that the directory exists. If the directory
 * is missing, the user may retry, or switch folders, which deletes all user data and has the sync
 * root re-registered.
 */
using TorneTor.CloudFilterAPI;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Localization.Features.Resource;
using TorneTor.Notification;
using TorneTor.Resource;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Users;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Windows;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.Messaging.Messages;
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Resource
{
    public class SyncDirSelectionResource : ISyncDirSelectionResource
    {
        private readonly ISettingsResource _settingsResource;
        private readonly IFileUtils _fileUtils;
        private readonly ICloudFilterResource _cloudFilterResource;
        private readonly IUserDeletionResource _userDeletionResource;
        private readonly ISyncDirValidationResource _syncDirValidation;
        private readonly ILog _logger = LogManager.GetLogger(typeof(SyncDirSelectionResource));

        public SyncDirSelectionResource(ISettingsResource settingsResource,
                                        ISyncDirValidationResource syncDirValidation,
                                        IFileUtils fileUtils,
                                        ICloudFilterResource cloudFilterResource,
                                        IUserDeletionResource userDeletionResource)
        {
            _settingsResource = settingsResource;
            _fileUtils = fileUtils;
            _cloudFilterResource = cloudFilterResource;
            _userDeletionResource = userDeletionResource;
            _syncDirValidation = syncDirValidation;
        }

        /// <summary>
        /// Only the path chosen in the window observes the token. The override path never checks
        /// it, and the existence check treats cancellation as success.
        /// </summary>
        public async Task<bool> PromptInitialSyncDirSelectionAsync(CancellationToken cToken)
        {
            if (!ShouldShowDataPathWindowAutomatically())
            {
                if (!await CheckSyncDirectoryExistsAsync(cToken))
                {
                    return false;
                }

                return true;
            }

            if (_settingsResource.IsSetInRegistry(SettingKeys.OVERRIDE_BASE_DIR_PATH))
            {
                if (!await ValidateAndCreateSyncDirIfNecessaryAsync())
                {
                    return false;
                }

                // The flag is set only after validation succeeds, so a failed validation brings
                // the first-run path back at the next start.
                SetDoNotShowDataPathWindowAutomaticallyAnymore();

                return true;
            }
            else
            {
                if (!ShowDataPathWindow())
                {
                    return false;
                }

                // Cancellation here throws OperationCanceledException to the caller instead of
                // returning false.
                cToken.ThrowIfCancellationRequested();

                if (!await ValidateAndCreateSyncDirIfNecessaryAsync())
                {
                    return false;
                }

                SetDoNotShowDataPathWindowAutomaticallyAnymore();

                return true;
            }
        }

        /// <summary>
        /// The path is validated before it is created, so an invalid path never gets a folder. A
        /// folder that already exists is left as it is.
        /// </summary>
        private async Task<bool> ValidateAndCreateSyncDirIfNecessaryAsync()
        {
            if (!await _syncDirValidation.ValidateSyncDirPathAsync(DataPathUtils.SyncBaseDir, true))
            {
                return false;
            }

            if (!_fileUtils.DirectoryExists(DataPathUtils.SyncBaseDir))
            {
                _fileUtils.CreateDirectory(DataPathUtils.SyncBaseDir);
            }

            return true;
        }

        private void SetDoNotShowDataPathWindowAutomaticallyAnymore()
        {
            _settingsResource.DontShowDataPathWindowAutomatically = true;
        }

        private bool ShouldShowDataPathWindowAutomatically()
        {
            return !_settingsResource.DontShowDataPathWindowAutomatically;
        }

        /// <summary>
        /// Sends a ShowDataPathWindow request through WindowNotifier and casts the reply to bool. A
        /// false reply makes every caller return false.
        /// </summary>
        private bool ShowDataPathWindow()
        {
            return (bool)(RequestMessage<bool>)WindowNotifier.Notify<ShowDataPathWindow>();
        }

        /// <summary>
        /// The loop runs only while the folder is missing and no cancellation is requested. A
        /// folder that already exists returns true at once.
        /// </summary>
        private async Task<bool> CheckSyncDirectoryExistsAsync(CancellationToken cToken)
        {
            while (!_fileUtils.DirectoryExists(DataPathUtils.SyncBaseDir) && !cToken.IsCancellationRequested)
            {
                // When the override setting fixes the path, the user cannot pick another folder,
                // so a missing folder is fatal.
                if (_settingsResource.IsSetInRegistry(SettingKeys.OVERRIDE_BASE_DIR_PATH))
                {
                    _logger.Error($"Sync directory was not found @\"{Obfuscator.Path(DataPathUtils.SyncBaseDir)}\" and sync dir selection was disabled. Client cannot start.");
                    return false;
                }

                // If ShowQuestionWindow is null, result is null and counts as "Change". The second
                // question is then null as well, so the method returns false.
                QuestionDialogResult? result = Notifications.ShowQuestionWindow?.Invoke(
                    SyncDirSelectionResourceMessages.SyncDirNotFoundTitle,
                    SyncDirSelectionResourceMessages.SyncDirNotFoundMessage,
                    string.Format(SyncDirSelectionResourceMessages.SyncDirNotFoundDescription, DataPathUtils.SyncBaseDir, Messages.Change),
                    false,
                    cancelButtonText: Messages.Change,
                    okButtonText: Messages.Retry);

                // Confirming "Retry" re-checks the folder and asks again while it is still missing;
                // "Change" goes on to the deletion question.
                if (result?.UserConfirmed ?? false)
                {
                    continue;
                }

                QuestionDialogResult? doubleCheckResult = Notifications.ShowQuestionWindow?.Invoke(
                    SyncDirSelectionResourceMessages.DoubleCheckDeletionTitle,
                    SyncDirSelectionResourceMessages.DoubleCheckDeletionMessage,
                    string.Format(SyncDirSelectionResourceMessages.DoubleCheckDeletionDescription, Messages.Yes, Messages.Quit),
                    false,
                    cancelButtonText: Messages.Quit,
                    okButtonText: Messages.Yes);

                // Confirming "Yes" goes ahead with the change; "Quit" or getting no dialog result
                // stops startup.
                if (!(doubleCheckResult?.UserConfirmed ?? false))
                {
                    return false;
                }

                // Declining the data path window here returns false before any user data is
                // deleted.
                if (!ShowDataPathWindow())
                {
                    return false;
                }

                // The 0–100 range is declared, but the window is set to indeterminate. The
                // window's token, or CancellationToken.None when there is no window, is passed to
                // the deletion.
                using (var progressBeacon = Notifications.ShowProgressWindow?.Invoke(
                    SyncDirSelectionResourceMessages.DeleteUserDataProgressTitle,
                    SyncDirSelectionResourceMessages.DeleteUserDataProgressMessage,
                    0,
                    100
                ))
                {
                    progressBeacon?.Indeterminate();

                    if (!(await DeleteUserDataAsync(progressBeacon?.Token ?? CancellationToken.None)))
                    {
                        return false;
                    }
                }

                // Set only after the deletion succeeds, so the cloud filter registers the sync
                // root again for the new folder.
                _cloudFilterResource.ForceReRegisterSyncRoot = true;

                // Returns after one change without testing the loop condition again.
                return true;
            }

            return true;
        }

        /// <summary>
        /// Any exception, cancellation included, is logged as a warning and becomes false, which
        /// callers treat as "stop startup".
        /// </summary>
        private async Task<bool> DeleteUserDataAsync(CancellationToken cToken)
        {
            try
            {
                await _userDeletionResource.DeleteAllUserDataAsync(cToken);
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to cleanup user data", e);
                return false;
            }

            return true;
        }
    }
}
