/*
 * LoadAsync copies the settings resource into the bound properties, reading registry overrides
 * alongside, and clears then refills the password box. SaveAsync writes the values back, applies
 * the proxy settings and turns the rate limit texts into integers, where zero means no limit. The
 * limits are strings checked by data annotations only while their input is enabled, and
 * ErrorsChanged mirrors their errors into the two labels. The password box events are raised by
 * view behaviours and are null without a view. LoadAsync and SaveAsync finish synchronously and
 * ignore their tokens.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Resource.Settings;
using TorneTor.Resources;
using TorneTor.Tray.Validation;
using TorneTor.Tray.ViewBehaviors.PasswordBox;
using TorneTor.Tray.Windows.Settings.Behaviors;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using log4net;

namespace TorneTor.Tray.Windows.Settings.Tabs
{
    /// <summary>
    /// Network tab: proxy use with optional credentials, a connection test, and the download and
    /// upload rate limits. The proxy password lives only in the view's PasswordBox and is read
    /// through the harvest behaviour.
    /// </summary>
    public sealed partial class NetworkSettingsTabViewModel : ObservableValidator, ISettingsTabViewModel, ITabValidateBehavior, ITabNoActiveUserBehavior,
        IPasswordBoxHarvestBehavior, IPasswordBoxLoadBehavior, IPasswordBoxClearBehavior
    {
        /// <summary>
        /// Smallest accepted rate limit in KB/s, also used as the fallback for unparsable input.
        /// </summary>
        private const int MIN_RATE_LIMIT_KBPS = 1;

        private readonly ILog _logger = LogManager.GetLogger(typeof(NetworkSettingsTabViewModel));

        private readonly ISettingsResource _settingsResource;
        private readonly ITestConnectionResource _testConnectionResource;

        /// <summary>
        /// Without a handler, reading the password yields null.
        /// </summary>
        public event Func<SecureString> HarvestPassword;
        public event Action<string> LoadPassword;
        public event Action ClearPasswordBox;

        [ObservableProperty] private string _adminLockTooltip;

        [ObservableProperty] private bool _useDefaultProxy;

        [ObservableProperty] private bool _useNoProxy;

        /// <summary>
        /// True when the proxy choice is set in the registry.
        /// </summary>
        [ObservableProperty] private bool _isProxyRegistryOverride;

        [ObservableProperty] private bool _isProxyCredentialsChecked;

        [ObservableProperty] private string _proxyUserName;

        [ObservableProperty] private bool _isTestingConnection;

        /// <summary>
        /// Changes also notify IsDownloadLimitInputEnabled, so bindings on that derived flag
        /// refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDownloadLimitInputEnabled))]
        private bool _isDownloadLimitChecked;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDownloadLimitInputEnabled))]
        private bool _isDownloadLimitOverride;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsUploadLimitInputEnabled))]
        private bool _isUploadLimitChecked;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsUploadLimitInputEnabled))]
        private bool _isUploadLimitOverride;

        /// <summary>
        /// Starts at the minimum, so an enabled input begins valid.
        /// </summary>
        private string _downloadLimit = MIN_RATE_LIMIT_KBPS.ToString(CultureInfo.InvariantCulture);

        [Required(AllowEmptyStrings = false)]
        [MinimumInteger(MIN_RATE_LIMIT_KBPS)]
        public string DownloadLimit
        {
            get => _downloadLimit;
            // Validated only while the input is enabled, as the file size limit of the advanced tab.
            set => SetProperty(ref _downloadLimit, value, IsDownloadLimitInputEnabled);
        }

        private string _uploadLimit = MIN_RATE_LIMIT_KBPS.ToString(CultureInfo.InvariantCulture);

        [Required(AllowEmptyStrings = false)]
        [MinimumInteger(MIN_RATE_LIMIT_KBPS)]
        public string UploadLimit
        {
            get => _uploadLimit;
            // The third argument validates only while IsUploadLimitInputEnabled; otherwise the
            // text is stored unchecked.
            set => SetProperty(ref _uploadLimit, value, IsUploadLimitInputEnabled);
        }

        [ObservableProperty] private string _downloadErrorLabel;

        [ObservableProperty] private string _uploadErrorLabel;

        [ObservableProperty] private Visibility _tabVisibility;

        /// <summary>
        /// A limit the registry sets is never editable: checked with an override gives false.
        /// </summary>
        public bool IsDownloadLimitInputEnabled => IsDownloadLimitChecked && !IsDownloadLimitOverride;
        public bool IsUploadLimitInputEnabled => IsUploadLimitChecked && !IsUploadLimitOverride;

        public NetworkSettingsTabViewModel(ISettingsResource settingsResource, ITestConnectionResource testConnectionResource)
        {
            _settingsResource = settingsResource;
            _testConnectionResource = testConnectionResource;

            // Listens to its own validation so the error labels follow each change.
            ErrorsChanged += OnErrorsChanged;
        }

        public Task LoadAsync(CancellationToken cToken)
        {
            AdminLockTooltip = Messages.SettingSetByAdministrator;
            LoadProxySettings();
            LoadRateLimitSettings();
            return Task.CompletedTask;
        }

        public Task SaveAsync(SaveEventArgs args, CancellationToken cToken)
        {
            _settingsResource.UseDefaultProxy = UseDefaultProxy;
            // Credentials are kept only while they are asked for; unchecking them removes both.
            _settingsResource.ProxyUserName = IsProxyCredentialsChecked ? ProxyUserName : null;
            // ReadPassword gives null when no view handles the harvest event.
            _settingsResource.ProxyPassword = IsProxyCredentialsChecked ? ReadPassword() : null;
            // Called only after the proxy choice, user name and password are assigned.
            _settingsResource.ApplyProxySettings();

            // Zero means no limit; an enabled limit is raised to at least the minimum.
            _settingsResource.DownloadRateLimit =
                IsDownloadLimitChecked ? Math.Max(ParseRateLimit(DownloadLimit), MIN_RATE_LIMIT_KBPS) : 0;
            // Same rule as the download limit: "250" saves 250, "0" or "-5" saves 1, unparsable
            // "abc" falls back to 1, and an unticked box saves 0.
            _settingsResource.UploadRateLimit =
                IsUploadLimitChecked ? Math.Max(ParseRateLimit(UploadLimit), MIN_RATE_LIMIT_KBPS) : 0;
            return Task.CompletedTask;
        }

        public bool Validate()
        {
            // Unticked limits have their errors cleared in ValidateOrReset, so they do not count
            // here.
            return !HasErrors;
        }

        public void SetNoActiveUserView()
        {
            // Hides the whole tab when no user is active.
            TabVisibility = Visibility.Collapsed;
        }

        private void LoadProxySettings()
        {
            IsProxyRegistryOverride = _settingsResource.IsSetInRegistry(SettingKeys.USE_DEFAULT_PROXY);
            UseDefaultProxy = _settingsResource.UseDefaultProxy;
            // The two radio options are kept as separate booleans; only UseDefaultProxy is saved.
            UseNoProxy = !UseDefaultProxy;

            ProxyUserName = _settingsResource.ProxyUserName;
            // The credentials box is ticked only when a user name is stored; a stored password
            // alone leaves it unticked.
            IsProxyCredentialsChecked = !string.IsNullOrEmpty(ProxyUserName);
            // Cleared before loading, so no earlier entry is left in the box.
            ClearPasswordBox?.Invoke();
            LoadPassword?.Invoke(_settingsResource.ProxyPassword);
        }

        private void LoadRateLimitSettings()
        {
            IsDownloadLimitOverride = _settingsResource.IsSetInRegistry(SettingKeys.DOWNLOAD_RATE_LIMIT);
            IsUploadLimitOverride = _settingsResource.IsSetInRegistry(SettingKeys.UPLOAD_RATE_LIMIT);

            int downloadRateLimit = _settingsResource.DownloadRateLimit;
            // A stored zero means no limit: the box stays unticked and the text keeps its current
            // value, "1" on the first load.
            IsDownloadLimitChecked = downloadRateLimit != 0;
            if (IsDownloadLimitChecked)
            {
                DownloadLimit = downloadRateLimit.ToString(CultureInfo.InvariantCulture);
            }

            int uploadRateLimit = _settingsResource.UploadRateLimit;
            IsUploadLimitChecked = uploadRateLimit != 0;
            if (IsUploadLimitChecked)
            {
                UploadLimit = uploadRateLimit.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The password box content as plain text, for the settings store; null without a view.
        /// </summary>
        private string ReadPassword()
        {
            SecureString securePassword = HarvestPassword?.Invoke();
            // NetworkCredential with an empty user name turns the SecureString into a plain
            // string.
            return securePassword == null ? null : new System.Net.NetworkCredential(string.Empty, securePassword).Password;
        }

        [RelayCommand]
        private async Task OnTestConnectionClickAsync()
        {
            IsTestingConnection = true;
            try
            {
                // Tests the unsaved form values, handing the password over as the SecureString
                // from the box.
                bool isConnected = await _testConnectionResource.TestConnectionAsync(
                    UseDefaultProxy,
                    IsProxyCredentialsChecked ? ProxyUserName : null,
                    IsProxyCredentialsChecked ? HarvestPassword?.Invoke() : null);

                // A false result and an exception both give the invalid toast; only the exception
                // is logged.
                Notifications.ShowToast?.Invoke(isConnected
                    ? ToastSettings.Info(Messages.TestConnectionValid)
                    : ToastSettings.Error(Messages.TestConnectionInvalid));
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to test the connection", ex);
                Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.TestConnectionInvalid));
            }
            finally
            {
                IsTestingConnection = false;
            }
        }

        [RelayCommand]
        private void RateLimitCheckChanged()
        {
            // As the file size limit: a checked limit is validated at once, an unchecked one is
            // normalised and loses its errors.
            ValidateOrReset(IsDownloadLimitChecked, nameof(DownloadLimit), DownloadLimit, value => DownloadLimit = value);
            // Both limits are handled on any checkbox change, whichever box changed.
            ValidateOrReset(IsUploadLimitChecked, nameof(UploadLimit), UploadLimit, value => UploadLimit = value);
        }

        private void ValidateOrReset(bool isChecked, string propertyName, string value, Action<string> setValue)
        {
            if (isChecked)
            {
                // Runs the annotations on the current text, filling or emptying its errors.
                ValidateProperty(value, propertyName);
                return;
            }

            // An unticked limit is rewritten as a valid number: "abc" and "0" become "1" and "300"
            // stays, so ticking it again starts from a valid value.
            setValue(Math.Max(ParseRateLimit(value), MIN_RATE_LIMIT_KBPS).ToString(CultureInfo.InvariantCulture));
            // Errors are cleared so a hidden invalid value cannot keep HasErrors true.
            ClearErrors(propertyName);
        }

        private void OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DownloadLimit))
            {
                // Both limits share one message; the label is null while the property has no
                // errors.
                DownloadErrorLabel = GetErrors(nameof(DownloadLimit)).Any() ? Messages.LimitValidationMessage : null;
            }
            else if (e.PropertyName == nameof(UploadLimit))
            {
                UploadErrorLabel = GetErrors(nameof(UploadLimit)).Any() ? Messages.LimitValidationMessage : null;
            }
        }

        private static int ParseRateLimit(string value)
        {
            // Invariant integer parsing allows surrounding whitespace and a sign; empty,
            // non-numeric or out-of-range text such as "99999999999" falls back to the minimum.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedValue)
                ? parsedValue
                : MIN_RATE_LIMIT_KBPS;
        }
    }
}
