/*
 * Drives the update dialog through checking, downloading and installing a client update package,
 * exposing each stage as bindable text, progress and a UI state. ShowAsync(ClientUpdate) picks the
 * download link for the machine's architecture and fills in the title, release notes and
 * critical-update settings. It then raises RequestShow and verifies any bundle already on disk
 * before awaiting the dialog result. The download and install commands move the state forward, and
 * the update resource reports download progress back through Report. SwitchUIState maps each state
 * to its status text and cancel-button wording, and closing through cancel yields false.
 */
using TorneTor.Localization;
using TorneTor.Model.Update;
using TorneTor.Notification;
using TorneTor.Resource.Update;
using TorneTor.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using log4net;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Tray.Windows.Dialog;
using TorneTor.Tray.ViewModelBehavior;
namespace TorneTor.Tray.Windows.Update
{
    public partial class UpdateWindowViewModel : DialogViewModel, IShowableViewBehavior, IUpdateWindowViewModel, IProgress<double>
    {
        /// <summary>
        /// This HRESULT comes from a COMException raised when the package is already installed. It
        /// is compared against COMException.HResult, which is an int.
        /// </summary>
        public const uint PACKAGE_ERROR_ALREADY_INSTALLED = 0x80073CFB;

        private readonly ILog _logger = LogManager.GetLogger(typeof(UpdateWindowViewModel));
        /// <summary>
        /// This is the fallback culture passed to GetLocalizedUpdate together with the current UI
        /// culture.
        /// </summary>
        private readonly CultureInfo _defaultCulture = new("en-US");

        [ObservableProperty]
        private string _windowTitle;
        [ObservableProperty]
        private string _releaseNotesText;
        [ObservableProperty]
        private double _downloadProgress;
        [ObservableProperty]
        private string _downloadProgressText;
        [ObservableProperty]
        private string _cancelButtonText;
        /// <summary>
        /// This is the inverse of CanCancelUpdate for bindings; the attribute on _canCancelUpdate
        /// raises its change notification as well.
        /// </summary>
        public bool CannotCancelUpdate => !CanCancelUpdate;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CannotCancelUpdate))]
        private bool _canCancelUpdate;
        [ObservableProperty]
        private string _criticalUpdateLabel;
        [ObservableProperty]
        private UpdateWindowUIState _uiState;
        private UpdateLink _updateFile;
        private bool _showRebootNotification;
        private readonly IUpdateResource _updateResource;

        public UpdateWindowViewModel(IUpdateResource updateResource)
        {
            _updateResource = updateResource;
        }

        public event Action RequestShow;

        public async Task<bool?> ShowAsync(ClientUpdate update)
        {
            // info is null when the update is null, when its Info is null, or when
            // GetLocalizedUpdate returns nothing for the current and fallback cultures. The window
            // then opens with an error title and error notes, and the dialog result is still
            // returned.
            var info = update?.Info?.GetLocalizedUpdate(CultureInfo.CurrentUICulture, _defaultCulture);
            if (info == null)
            {
                SwitchUIState(UpdateWindowUIState.INVALID_UPDATE_INFO);
                RequestShow?.Invoke();
                return await ShowDialogAsync();
            }

            // Only Arm64 hosts get the Arm64 link; every other architecture, x86 included, gets
            // the X64 one.
            _updateFile = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? info.Arm64 : info.X64;

            _showRebootNotification = update.ShowRebootNotification;
            WindowTitle = string.Format(TorneTor.Localization.Messages.UpdateAvailable, Assets.ApplicationName, update.Info.Version);
            ReleaseNotesText = info.ReleaseNotes ?? TorneTor.Localization.Messages.UpdateWindowNoReleaseNotes;
            CheckCriticalUpdateSettings(update);

            // The window is shown before the bundle check so the CHECKING_BUNDLE text is visible
            // while verification runs. The check ends in READY when a valid bundle is already
            // downloaded and in AVAILABLE otherwise.
            RequestShow?.Invoke();

            await CheckExistingUpdatedBundleAsync();

            return await ShowDialogAsync();
        }

        public Task ShowAsync()
        {
            // Don't use this directly, as this window always has a result
            throw new InvalidOperationException("Use ShowAsync overload with UpdateInfo parameter");
        }

        public void SwitchUIState(UpdateWindowUIState state)
        {
            switch (state)
            {
                case UpdateWindowUIState.AVAILABLE:
                    break;
                case UpdateWindowUIState.READY:
                    DownloadProgressText = TorneTor.Localization.Messages.UpdateWindowStatusReady;
                    break;
                case UpdateWindowUIState.DOWNLOADING:
                    DownloadProgress = 0;
                    DownloadProgressText = TorneTor.Localization.Messages.UpdateWindowStatusDownloading;
                    break;
                case UpdateWindowUIState.CHECKING_BUNDLE:
                    DownloadProgressText = TorneTor.Localization.Messages.UpdateWindowStatusCheckingBundle;
                    break;
                case UpdateWindowUIState.DOWNLOAD_FAILED:
                    DownloadProgressText = TorneTor.Localization.Messages.UpdateWindowStatusDownloadFailed;
                    break;
                case UpdateWindowUIState.INSTALLING:
                    DownloadProgressText = TorneTor.Localization.Messages.UpdateWindowStatusInstalling;
                    break;
                case UpdateWindowUIState.INSTALL_FAILED:
                    DownloadProgress = 100;
                    DownloadProgressText = TorneTor.Localization.Messages.UpdateWindowStatusInstallFailed;
                    break;
                case UpdateWindowUIState.INVALID_UPDATE_INFO:
                    WindowTitle = TorneTor.Localization.Messages.UpdateCheckFailedTitle;
                    ReleaseNotesText = TorneTor.Localization.Messages.UpdateWindowInvalidUpdateInfo;
                    break;
            }

            // States that carry the PROGRESS_STATE flag, along with the invalid-info state, label
            // the button Cancel; all other states show Not now.
            CancelButtonText = ((state & UpdateWindowUIState.PROGRESS_STATE) != 0 || state == UpdateWindowUIState.INVALID_UPDATE_INFO) ?
                TorneTor.Localization.Messages.Cancel : TorneTor.Localization.Messages.NotNowButton;

            UiState = state;
        }

        private async Task<bool> CheckExistingUpdatedBundleAsync()
        {
            SwitchUIState(UpdateWindowUIState.CHECKING_BUNDLE);
            if (await _updateResource.VerifyDownloadedBundleAsync(_updateFile, Token))
            {
                SwitchUIState(UpdateWindowUIState.READY);
                return true;
            }
            // When verification fails, CleanupUpdate is called before the state falls back to
            // AVAILABLE.
            _updateResource.CleanupUpdate();
            SwitchUIState(UpdateWindowUIState.AVAILABLE);
            return false;
        }

        private void CheckCriticalUpdateSettings(ClientUpdate update)
        {
            // Non-critical updates can always be dismissed, and CriticalUpdateLabel is left
            // untouched for them.
            if (!update.IsCritical)
            {
                CanCancelUpdate = true;
                return;
            }

            if (update.ForceUpdate)
            {
                CriticalUpdateLabel = TorneTor.Localization.Messages.UpdateWindowCriticalUpdateForced;
                CanCancelUpdate = false;
            }
            else
            {
                // Only values above 1 take the plural word: 3 days gets the plural, while both 1
                // and 0 get the singular.
                CriticalUpdateLabel = string.Format(TorneTor.Localization.Messages.UpdateWindowCriticalUpdate,
                    update.DaysLeftToUpdate, (update.DaysLeftToUpdate > 1 ? TorneTor.Localization.Messages.DayPlural : TorneTor.Localization.Messages.DaySingular));
                CanCancelUpdate = true;
            }
        }

        [RelayCommand]
        private void OnCancelButtonClick()
        {
            // false tells the caller awaiting ShowAsync that the update was declined.
            DialogResult = false;
            Close();
        }

        [RelayCommand]
        private async Task OnDownloadButtonClickAsync(CancellationToken cToken)
        {
            SwitchUIState(UpdateWindowUIState.DOWNLOADING);
            // Progress callbacks arrive through this view model's Report method; a false result
            // leaves the window in DOWNLOAD_FAILED.
            if (!await _updateResource.DownloadBundleAsync(_updateFile, this, Token))
            {
                SwitchUIState(UpdateWindowUIState.DOWNLOAD_FAILED);
                return;
            }
            // The fresh download is verified the same way as an existing bundle. On failure, that
            // check has already cleaned up and returned to AVAILABLE, so only the toast is added
            // here.
            if (!await CheckExistingUpdatedBundleAsync())
            {
                Notifications.ShowToast?.Invoke(ToastSettings.Error(TorneTor.Localization.Messages.UpdateWindowValidationOfDownloadFailed));
                return;
            }
            SwitchUIState(UpdateWindowUIState.READY);
        }

        [RelayCommand]
        private async Task OnInstallButtonClickAsync(CancellationToken cToken)
        {
            SwitchUIState(UpdateWindowUIState.INSTALLING);
            try
            {
                await _updateResource.UpdateFromBundleAndRestartAsync(_showRebootNotification);
            }
            catch (System.IO.FileNotFoundException)
            {
                // When the package file has vanished, the window goes back to AVAILABLE so the
                // bundle can be downloaded again.
                _logger.Warn("Failed to install because the update package no longer exists");
                Notifications.ShowToast?.Invoke(ToastSettings.Error(TorneTor.Localization.Messages.UpdateWindowInstallFailedNotFound));
                SwitchUIState(UpdateWindowUIState.AVAILABLE);
            }
            catch (COMException exception) when (exception.HResult == unchecked((int)PACKAGE_ERROR_ALREADY_INSTALLED))
            {
                // unchecked is needed because 0x80073CFB is above int.MaxValue, so the cast wraps
                // it to the negative HResult value. An already-installed package counts as
                // success: after the toast, the dialog closes with true.
                _logger.Warn("Failed to install because the package is already installed", exception);
                Notifications.ShowToast?.Invoke(ToastSettings.Error(TorneTor.Localization.Messages.UpdateWindowErrorAlreadyInstalled));
                DialogResult = true;
                Close();
            }
            catch (Exception e)
            {
                // Any other failure keeps the window open in INSTALL_FAILED.
                _logger.Error("Failed to install app bundle", e);
                SwitchUIState(UpdateWindowUIState.INSTALL_FAILED);
            }
        }
        /// <summary>
        /// This writes the raw value and a percent text. For example, 0.42 gives "Downloading 42%
        /// ...", so the text treats progress as a fraction from 0 to 1.
        /// </summary>
        public void Report(double progress)
        {
            DownloadProgress = progress;
            DownloadProgressText = $"Downloading {progress * 100:##0}% ...";
        }
    }
}
