/*
 * Loads the advanced settings from ISettingsResource into observable properties, lets the tab edit
 * them, and writes them back on save. LoadAsync reads each settings group together with a flag
 * saying whether the registry sets it. SaveAsync writes the values back and then reloads hot key
 * bindings. If the hot key service has no actions yet, the view model subscribes to
 * OnActionsLoaded and fills the list later on the UI dispatcher; until then key bindings are not
 * saved. Validation errors on the file size text become a label through ErrorsChanged, and Dispose
 * detaches both handlers.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using TorneTor.Localization;
using TorneTor.Resource.Settings;
using TorneTor.Service;
using TorneTor.Tray.Controls;
using TorneTor.Tray.Validation;
using TorneTor.Tray.Windows.Settings.Behaviors;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using log4net;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace TorneTor.Tray.Windows.Settings.Tabs
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public sealed partial class AdvancedSettingsTabViewModel : ObservableValidator, IDisposable, ITabValidateBehavior, ISettingsTabViewModel, ITabNoActiveUserBehavior, ITabDisposableBehavior
    {
        /// <summary>
        /// Smallest accepted file size limit in MiB. It is also the fallback for unparsable text
        /// and the floor applied on save and on uncheck. A stored limit of 0 means the limit is
        /// off.
        /// </summary>
        private const int MIN_FILE_SIZE_LIMIT_MIB = 1;

        private readonly ILog _logger = LogManager.GetLogger(typeof(AdvancedSettingsTabViewModel));

        private readonly ISettingsResource _settingsResource;
        private readonly IProcessUtils _processUtils;
        private readonly IHotKeyService _hotKeyService;

        [ObservableProperty] private string _adminLockTooltip;

        [ObservableProperty] private bool _autoUploadChanges;

        [ObservableProperty] private bool _uploadChangesManually;

        [ObservableProperty] private bool _deleteDocumentsInBackend;

        [ObservableProperty] private bool _unshareDocumentsInBackend;

        [ObservableProperty] private bool _isAutoUploadChangesRegistryOverride;

        [ObservableProperty] private bool _isDeleteDocumentsInBackendRegistryOverride;

        [ObservableProperty] private bool _isLockFeatureAvailable;

        [ObservableProperty] private bool _isEnableAutoLocksOverride;

        [ObservableProperty] private bool _enableAutoLocks;

        [ObservableProperty] private bool _showWarningOnLockedDocuments;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsFileSizeLimitInputEnabled), nameof(FileSizeLimit))]
        private bool _isFileSizeLimitChecked;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsFileSizeLimitInputEnabled))]
        private bool _isFileSizeLimitOverride;

        /// <summary>
        /// Held as text so that invalid input can be shown and validated. Starting at "1" means
        /// enabling the checkbox shows a valid value.
        /// </summary>
        private string _fileSizeLimit = MIN_FILE_SIZE_LIMIT_MIB.ToString(CultureInfo.InvariantCulture);

        [Required(AllowEmptyStrings = false)]
        [MinimumInteger(MIN_FILE_SIZE_LIMIT_MIB)]
        public string FileSizeLimit
        {
            get => _fileSizeLimit;
            // The third argument tells ObservableValidator to validate only while the input is
            // enabled, so a disabled field gathers no errors.
            set => SetProperty(ref _fileSizeLimit, value, IsFileSizeLimitInputEnabled);
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsFileSizeLimitErrorVisible))]
        private string _fileSizeLimitErrorLabel;

        public bool IsFileSizeLimitErrorVisible => FileSizeLimitErrorLabel.IsNotNullOrEmpty();
        public bool IsFileSizeLimitInputEnabled => IsFileSizeLimitChecked && !IsFileSizeLimitOverride;

        [ObservableProperty] private Visibility _tabVisibility;

        [ObservableProperty] private bool _hotKeyServiceLoading;

        [ObservableProperty] private IKeyConfigurationListViewModel _keyConfigurationList;

        public AdvancedSettingsTabViewModel(ISettingsResource settingsResource, IProcessUtils processUtils,
            IHotKeyService hotKeyService,
            IKeyConfigurationListViewModel keyConfigurationList)
        {
            _settingsResource = settingsResource;
            _processUtils = processUtils;
            _hotKeyService = hotKeyService;
            KeyConfigurationList = keyConfigurationList;

            // Turns validation results for FileSizeLimit into the visible error label;
            // unsubscribed in Dispose.
            ErrorsChanged += OnErrorsChanged;
        }

        public System.Threading.Tasks.Task LoadAsync(System.Threading.CancellationToken cToken)
        {
            // Everything is read synchronously, so the returned task is already completed.
            AdminLockTooltip = Messages.SettingSetByAdministrator;
            LoadAutoUploadSettings();
            LoadDeleteDocumentSettings();
            LoadFileSizeLimitSettings();
            LoadKeyConfigurationList();
            LoadLockSettings();
            IsLockFeatureAvailable = _settingsResource.IsAutoLockFeatureEnabled;
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public System.Threading.Tasks.Task SaveAsync(SaveEventArgs args, System.Threading.CancellationToken cToken)
        {
            _settingsResource.AutoUploadChanges = AutoUploadChanges;
            _settingsResource.DeleteDocumentsInBackend = DeleteDocumentsInBackend;
            // When unchecked, 0 is saved whatever the text holds. When checked, unparsable text
            // such as "abc" saves 1, "0" saves Max(0, 1) = 1, and "25" saves 25.
            _settingsResource.FileSizeLimitMB =
                IsFileSizeLimitChecked ? Math.Max(ParseFileSizeLimit(FileSizeLimit), MIN_FILE_SIZE_LIMIT_MIB) : 0;
            // The stored setting is the inverse flag, so the value is negated here and on load.
            _settingsResource.DontShowLockedDocumentsWarning = !ShowWarningOnLockedDocuments;
            _settingsResource.EnableAutoLocks = EnableAutoLocks;
            // Key bindings are handled last, and their task is the one SaveAsync returns.
            return SaveKeyBindsAsync(cToken);
        }

        public void SetNoActiveUserView()
        {
            TabVisibility = Visibility.Collapsed;
        }

        private void LoadAutoUploadSettings()
        {
            IsAutoUploadChangesRegistryOverride =
                _settingsResource.IsSetInRegistry(SettingKeys.AUTO_UPLOAD_CHANGES);
            AutoUploadChanges = _settingsResource.AutoUploadChanges;
            // Both booleans come from the one stored setting; only AutoUploadChanges is written
            // back on save.
            UploadChangesManually = !AutoUploadChanges;
        }

        private void LoadDeleteDocumentSettings()
        {
            IsDeleteDocumentsInBackendRegistryOverride =
                _settingsResource.IsSetInRegistry(SettingKeys.DELETE_DOCUMENTS_IN_BACKEND);
            DeleteDocumentsInBackend = _settingsResource.DeleteDocumentsInBackend;
            // As with upload, the unshare option is just the inverse; only
            // DeleteDocumentsInBackend is saved.
            UnshareDocumentsInBackend = !DeleteDocumentsInBackend;
        }

        private void LoadFileSizeLimitSettings()
        {
            IsFileSizeLimitOverride =
                _settingsResource.IsSetInRegistry(SettingKeys.FILE_SIZE_LIMIT_MB);

            int fileSize = _settingsResource.FileSizeLimitMB;
            // 0 means no limit, so the checkbox stays unchecked and the text keeps its default of
            // "1".
            if (fileSize != 0)
            {
                // The checkbox is set before the text so that the FileSizeLimit setter validates
                // the loaded value, unless the registry override disables the input.
                IsFileSizeLimitChecked = true;
                FileSizeLimit = fileSize.ToString(CultureInfo.InvariantCulture);
            }
        }

        private void LoadLockSettings()
        {
            IsEnableAutoLocksOverride =
                _settingsResource.IsSetInRegistry(SettingKeys.ENABLE_AUTO_LOCKS);
            EnableAutoLocks = _settingsResource.EnableAutoLocks;
            ShowWarningOnLockedDocuments = !_settingsResource.DontShowLockedDocumentsWarning;
        }

        private void OnHotKeyServiceActionsLoaded()
        {
            // Dispatcher.Invoke runs the reload on the application's UI thread and waits for it,
            // so the bound properties change on that thread whichever thread raises the event.
            System.Windows.Application.Current.Dispatcher.Invoke(LoadKeyConfigurationList);
        }

        private void LoadKeyConfigurationList()
        {
            var hotKeys = _hotKeyService.ConfiguredHotKeyActions;
            // A null or empty action set means the service has not finished loading; the list is
            // filled when OnActionsLoaded fires.
            if (hotKeys == null || hotKeys.Count == 0)
            {
                HotKeyServiceLoading = true;
                // Removing before adding keeps repeated loads from subscribing twice. The handler
                // stays attached after loading until Dispose.
                _hotKeyService.OnActionsLoaded -= OnHotKeyServiceActionsLoaded;
                _hotKeyService.OnActionsLoaded += OnHotKeyServiceActionsLoaded;
                return;
            }

            KeyConfigurationList.Load(hotKeys.Values.ToArray());
            HotKeyServiceLoading = false;
        }

        private System.Threading.Tasks.Task SaveKeyBindsAsync(System.Threading.CancellationToken cToken)
        {
            // While the list is still unfilled, saving is skipped so that the stored key bindings
            // are left as they are.
            if (HotKeyServiceLoading)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // The settings are persisted first; a null binding set then skips the runtime reload.
            _settingsResource.KeyBindings = KeyConfigurationList.GetKeyBindSettings();
            var keyBindings = KeyConfigurationList.GetKeyBindings();
            return keyBindings == null
                ? System.Threading.Tasks.Task.CompletedTask
                : _hotKeyService.ReloadKeyBindingsAsync(keyBindings, cToken);
        }

        private void OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FileSizeLimit))
            {
                // The label is set while any error exists for the field and cleared to null
                // otherwise, which hides it through IsFileSizeLimitErrorVisible.
                FileSizeLimitErrorLabel = GetErrors(nameof(FileSizeLimit)).Any()
                    ? string.Format(Messages.LimitValidationMessage, MIN_FILE_SIZE_LIMIT_MIB)
                    : null;
            }
        }

        [RelayCommand]
        private void OnOpenStorageSenseSettings()
        {
            try
            {
                // A failure to launch the settings page is logged as a warning and never reaches
                // the caller.
                _processUtils.OpenWithShell("ms-settings:storagepolicies");
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to open storage sense settings", ex);
            }
        }

        [RelayCommand]
        private void FileSizeLimitCheckChanged()
        {
            if (IsFileSizeLimitChecked)
            {
                // The text was not validated while the input was disabled, so it is checked now
                // that the box is on.
                ValidateProperty(FileSizeLimit, nameof(FileSizeLimit));
            }
            else
            {
                // Normalises the text on uncheck: "abc" and "0" become "1", and "20" stays "20".
                // The setter skips validation because the input is now disabled, so the stale
                // errors are cleared explicitly.
                FileSizeLimit = Math.Max(ParseFileSizeLimit(FileSizeLimit), MIN_FILE_SIZE_LIMIT_MIB)
                    .ToString(CultureInfo.InvariantCulture);
                ClearErrors(nameof(FileSizeLimit));
            }
        }

        public bool Validate()
        {
            // FileSizeLimit is the only property here with validation attributes, so this reports
            // whether its text is valid.
            return !HasErrors;
        }

        public void Dispose()
        {
            ErrorsChanged -= OnErrorsChanged;
            _hotKeyService.OnActionsLoaded -= OnHotKeyServiceActionsLoaded;
        }

        private static int ParseFileSizeLimit(string value)
        {
            // Uses invariant culture with NumberStyles.Integer, which accepts surrounding
            // whitespace and a leading sign. Negative values come through unchanged for callers to
            // clamp; non-numeric or overflowing text yields 1.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedValue)
                ? parsedValue
                : MIN_FILE_SIZE_LIMIT_MIB;
        }
    }
}
