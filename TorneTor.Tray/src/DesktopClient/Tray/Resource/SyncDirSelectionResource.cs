/*
 * Decides at startup whether a usable sync base directory is in place, letting the user pick one
 * through the data path window or keeping the existing one. PromptInitialSyncDirSelectionAsync is
 * the entry point: on a first run it validates and creates the directory, then saves a settings
 * flag so later runs take the check path instead. On those later runs
 * CheckSyncDirectoryExistsAsync handles a missing directory by offering a retry, or a new location
 * that first deletes all user data and forces the cloud filter sync root to be registered again. A
 * base path fixed in the registry replaces the window on a first run and makes a missing directory
 * fatal.
 */
using TorneTor.CloudFilterAPI;
using TorneTor.FileSystem.Util;
using TorneTor.Localization.Features.Resource;
using TorneTor.Notification;
using TorneTor.Resource;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Users;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Windows;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using log4net;
using Localization = TorneTor.Localization;

namespace DesktopClient.Tray.Resource
{
    public class SyncDirSelectionResource
    {
        private readonly ISettingsResource _settingsResource;
        private readonly IFileUtils _fileUtils;
        private readonly ICloudFilterResource _cloudFilterResource;
        private readonly IUserDeletionResource _userDeletionResource;
        private readonly ISyncDirValidationResource _syncDirValidation;

        private readonly ILog _logger = LogManager.GetLogger(typeof(SyncDirSelectionResource));

        public SyncDirSelectionResource(ISettingsResource settingsResource, ISyncDirValidationResource syncDirValidation, IFileUtils fileUtils, ICloudFilterResource cloudFilterResource, IUserDeletionResource userDeletionResource)
        {
            _settingsResource = settingsResource;
            _fileUtils = fileUtils;
            _cloudFilterResource = cloudFilterResource;
            _userDeletionResource = userDeletionResource;
            _syncDirValidation = syncDirValidation;
        }

        /// <summary>
        /// Returns true when startup can go on with a usable sync directory. The branches are
        /// checked in order, so the saved flag wins over the registry override; once selection has
        /// succeeded, the override only matters when the directory is missing.
        /// </summary>
        public async Task<bool> PromptInitialSyncDirSelectionAsync(CancellationToken cToken)
        {
            if (!ShouldShowDataPathWindowAutomatically())
            {
                return await CheckSyncDirectoryExistsAsync(cToken);
            }
            else if (_settingsResource.IsSetInRegistry(SettingKeys.OVERRIDE_BASE_DIR_PATH))
            {
                if (await ValidateAndCreateSyncDirIfNecessaryAsync())
                {
                    SetDoNotShowDataPathWindowAutomaticallyAnymore();
                    return true;
                }
                return false;
            }
            else
            {
                // False here means the window gave no go-ahead; nothing is validated or saved, so
                // the flag stays unset and the window comes up again on the next start.
                if (!ShowDataPathWindow())
                {
                    return false;
                }

                // Cancellation is checked only after the window closes and surfaces as
                // OperationCanceledException rather than false.
                cToken.ThrowIfCancellationRequested();
                if (await ValidateAndCreateSyncDirIfNecessaryAsync())
                {
                    SetDoNotShowDataPathWindowAutomaticallyAnymore();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Asks the validation resource, with its confirmation dialog enabled, whether the base
        /// path is acceptable; only a path that passes is created if missing, and an existing
        /// directory is left as it is.
        /// </summary>
        private async Task<bool> ValidateAndCreateSyncDirIfNecessaryAsync()
        {
            if (!await _syncDirValidation.ValidateSyncDirPathAsync(DataPathUtils.SyncBaseDir, withConfirmationDialog: true))
            {
                return false;
            }

            // create default sync dir
            if (!_fileUtils.DirectoryExists(DataPathUtils.SyncBaseDir))
            {
                _fileUtils.CreateDirectory(DataPathUtils.SyncBaseDir);
            }

            return true;
        }

        /// <summary>
        /// Loops until the sync base directory exists or cancellation is requested; an existing
        /// directory returns true at once without any dialog. Retry in the first dialog just tests
        /// the directory again. Any other answer, including no dialog handler being registered,
        /// leads to the deletion confirmation; with no handler that second result is null too, so
        /// the method returns false.
        /// </summary>
        private async Task<bool> CheckSyncDirectoryExistsAsync(CancellationToken cToken)
        {
            while (!_fileUtils.DirectoryExists(DataPathUtils.SyncBaseDir) && !cToken.IsCancellationRequested)
            {
                // A registry-fixed path cannot be changed from here, so a missing directory stops
                // startup.
                if (_settingsResource.IsSetInRegistry(SettingKeys.OVERRIDE_BASE_DIR_PATH))
                {
                    _logger.Error($"Sync directory was not found @\"{Obfuscator.Path(DataPathUtils.SyncBaseDir)}\" and sync dir selection was disabled. Client cannot start.");
                    return false;
                }

                QuestionDialogResult? res = Notifications.ShowQuestionWindow?.Invoke(
                    SyncDirSelectionResourceMessages.SyncDirNotFoundTitle,
                    SyncDirSelectionResourceMessages.SyncDirNotFoundMessage,
                    string.Format(SyncDirSelectionResourceMessages.SyncDirNotFoundDescription, DataPathUtils.SyncBaseDir, Localization.Messages.Change),
                    false, null, false, Localization.Messages.Retry, Localization.Messages.Change);
                if (res?.UserConfirmed != true)
                {
                    // Double check before deleting everything
                    QuestionDialogResult? res2 = Notifications.ShowQuestionWindow?.Invoke(
                        SyncDirSelectionResourceMessages.DoubleCheckDeletionTitle,
                        SyncDirSelectionResourceMessages.DoubleCheckDeletionMessage,
                        string.Format(SyncDirSelectionResourceMessages.DoubleCheckDeletionDescription, Localization.Messages.Yes, Localization.Messages.Quit),
                        false, null, false, null, Localization.Messages.Quit);
                    if (res2?.UserConfirmed != true)
                    {
                        return false;
                    }

                    // The new location is chosen before any data is deleted, so closing the window
                    // without a choice leaves user data intact.
                    if (!ShowDataPathWindow())
                    {
                        return false;
                    }

                    using ProgressBeacon? progressBeacon = Notifications.ShowProgressWindow?.Invoke(SyncDirSelectionResourceMessages.DeleteUserDataProgressTitle,
                        SyncDirSelectionResourceMessages.DeleteUserDataProgressMessage);
                    progressBeacon?.Indeterminate();
                    // The progress window's token, when there is a window, lets the deletion be
                    // cancelled; without one CancellationToken.None is used.
                    if (!await DeleteUserDataAsync(progressBeacon?.Token ?? CancellationToken.None))
                    {
                        return false;
                    }

                    // Forces a fresh sync root registration, since the user data behind the old
                    // one was just deleted.
                    _cloudFilterResource.ForceReRegisterSyncRoot = true;
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Any exception from the deletion, cancellation included, is logged as a warning and
        /// turned into false, so the caller stops startup instead of failing with an exception.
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

        /// <summary>
        /// Saved in settings; once true, PromptInitialSyncDirSelectionAsync no longer shows the
        /// window and only checks that the directory exists.
        /// </summary>
        private void SetDoNotShowDataPathWindowAutomaticallyAnymore()
        {
            _settingsResource.DontShowDataPathWindowAutomatically = true;
        }

        private bool ShouldShowDataPathWindowAutomatically()
        {
            return !_settingsResource.DontShowDataPathWindowAutomatically;
        }

        /// <summary>
        /// Sends a ShowDataPathWindow request through the window manager; the RequestMessage's
        /// implicit conversion to bool yields the reply, which callers treat as whether to
        /// continue.
        /// </summary>
        private bool ShowDataPathWindow()
        {
            RequestMessage<bool> m = WindowManager.Notify<ShowDataPathWindow>();
            return m;
        }
    }
}
