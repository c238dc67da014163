/*
 * A view model for choosing the sync data directory. It registers with the weak-reference
 * messenger when constructed. A LoadDataPathChanger message fills the labels, the current path and
 * the admin-override flag. The ChangeSyncDir command and the reset command change
 * SyncDirectoryPath, and each change refreshes the free-space label. A FetchDataPathSelection
 * message is answered with whatever path is currently held. Dispose unsubscribes from the
 * messenger.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Notification;
using TorneTor.Resource.Settings;
using TorneTor.Resource;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Resource;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorneTor.Localization.Features.UI.DataPathChanger;
using TorneTor.Localization;
using TorneTor.Config;
using System;

namespace TorneTor.Tray.Controls.ViewModel
{
    public sealed partial class DataPathChangerViewModel : ObservableObject,
        IRecipient<LoadDataPathChanger>, IRecipient<FetchDataPathSelection>, IDisposable
    {
        [ObservableProperty]
        private string _syncDirectoryPath;

        /// <summary>
        /// Raises change notification for IsPathChangeAllowed too, because that property is
        /// computed from this field.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPathChangeAllowed))]
        private bool _syncDirectoryOverride;

        [ObservableProperty]
        private string _dataPathLabel;

        [ObservableProperty]
        private string _availableSpaceLabel;

        [ObservableProperty]
        private bool _isDriveLetterChecked;

        [ObservableProperty]
        private string _adminLockTooltip;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPathChangeAllowed))]
        private bool _allowPathChange;

        /// <summary>
        /// True while the folder browser flow of ChangeSyncDir is running.
        /// </summary>
        [ObservableProperty]
        private bool _isChangingPath;

        /// <summary>
        /// True only when no override is set and AllowPathChange is true. For example, an override
        /// of true gives false whatever AllowPathChange holds.
        /// </summary>
        public bool IsPathChangeAllowed => !SyncDirectoryOverride && AllowPathChange;

        /// <summary>
        /// Last free-space result. A negative value is taken to mean the lookup failed.
        /// </summary>
        private double _spaceLeftOnDeviceInGB;
        private readonly ISyncDirValidationResource _syncDirValidation;
        private readonly IFileUtils _fileUtils;
        private readonly IFolderBrowserDialogResource _folderBrowser;
        private readonly ISettingsResource _settingsResource;

        private readonly ILog _logger = LogManager.GetLogger(typeof(DataPathChangerViewModel));

        public DataPathChangerViewModel(
            ISyncDirValidationResource syncDirValidation,
            IFileUtils fileUtils,
            IFolderBrowserDialogResource folderBrowser,
            ISettingsResource settingsResource)
        {
            _syncDirValidation = syncDirValidation;
            _fileUtils = fileUtils;
            _folderBrowser = folderBrowser;
            _settingsResource = settingsResource;

            // Subscribes this instance to both message types it implements. Dispose must undo
            // this.
            WeakReferenceMessenger.Default.RegisterAll(this);
        }

        private void Load()
        {
            DataPathLabel = DataPathChangerMessages.DataPathWindowSubtitle;
            SyncDirectoryPath = DataPathUtils.SyncBaseDir;
            AdminLockTooltip = Messages.SettingSetByAdministrator;
            // The override flag is the result of IsSetInRegistry for the override base-dir key.
            SyncDirectoryOverride = _settingsResource.IsSetInRegistry(SettingKeys.OVERRIDE_BASE_DIR_PATH);

            UpdateSpaceAvailable(SyncDirectoryPath);
        }

        private void UpdateSpaceAvailable(string selectedPath)
        {
            _spaceLeftOnDeviceInGB = _fileUtils.GetTotalFreeSpaceInGb(selectedPath);

            // A negative result shows the error label instead of a number. For example, -1 gives
            // the error text, while 12.5 is formatted into the free-space message.
            if (_spaceLeftOnDeviceInGB < 0)
            {
                AvailableSpaceLabel = DataPathChangerMessages.DataPathWindowFreeSpaceError;
            }
            else
            {
                AvailableSpaceLabel = string.Format(DataPathChangerMessages.DataPathWindowFreeSpace, _spaceLeftOnDeviceInGB);
            }
        }

        [RelayCommand]
        private async Task ChangeSyncDir()
        {
            // Set before the dialog opens. The finally block clears it on every early return and
            // on any exception.
            IsChangingPath = true;

            try
            {
                var (dialogResult, selectedPath) = _folderBrowser.ShowFolderBrowserDialog(SyncDirectoryPath);

                // Each check below returns early and leaves SyncDirectoryPath unchanged: a
                // cancelled dialog, a missing folder, or a failed async validation.
                if (dialogResult != DialogResult.OK) return;

                if (!_fileUtils.DirectoryExists(selectedPath)) return;

                if (!await _syncDirValidation.ValidateSyncDirPathAsync(selectedPath, true)) return;

                // The path is replaced only after all three checks pass. The free space is then
                // recomputed for the new location.
                SyncDirectoryPath = selectedPath;

                UpdateSpaceAvailable(SyncDirectoryPath);
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown in an error dialog if a handler is attached. The
                // current path stays as it was.
                _logger.Error("Failed to select sync directory", ex);
                Notifications.ShowNotificationDialog?.Invoke(
                    NotificationSeverity.ERROR,
                    DataPathChangerMessages.FailedToSelectDirectoryErrorTitle,
                    DataPathChangerMessages.FailedToSelectDirectoryErrorMessage,
                    false,
                    null,
                    false);
            }
            finally
            {
                IsChangingPath = false;
            }
        }

        [RelayCommand]
        private void ResetSyncDirToDefault()
        {
            // The default path is applied without the existence or validation checks that
            // ChangeSyncDir performs.
            SyncDirectoryPath = Constants.DefaultSyncDir;
            UpdateSpaceAvailable(SyncDirectoryPath);
        }

        public void Receive(FetchDataPathSelection message)
        {
            // Replies with the path currently held, which may be one just picked or reset.
            message.Reply(SyncDirectoryPath);
        }

        public void Receive(LoadDataPathChanger message)
        {
            Load();
        }

        public void Dispose()
        {
            // Stops message delivery to this instance, which would otherwise continue while the
            // object is alive.
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }
    }
}
