/*
 * Each setting is a Setting object bound to one key. The constructor builds every one with its
 * registry lookups and defaults, gathers them in one array and a by-name map, and gives each the
 * database executor. LoadSettings refreshes every setting in array order and then rebuilds the two
 * lower-case name sets from their registry lists. Property getters read through Get, which first
 * refreshes that one setting when the constants turn the settings cache off; setters pass the
 * value straight to the setting. The two name sets change only in LoadSettings and don't follow
 * the cache switch.
 */
using TorneTor.Config;
using TorneTor.Persistence.Db;
using TorneTor.Resources.Common.Config;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.Settings;

/// <summary>
/// The app settings. Each is stored in the settings table; a value an administrator sets in the
/// registry wins over the stored one and can't be changed here, and some settings come from the
/// registry only. LoadSettings reads them all; a setter stores the new value at once.
/// </summary>
public class SettingsResource : ISettingsResource
{
    /// <summary>
    /// 1024 × 1024 = 1,048,576. It is a long so MB-to-byte products are computed in long: 4096 MB
    /// gives 4,294,967,296 bytes, which would overflow an int.
    /// </summary>
    private const long BYTES_PER_MB = 1024L * 1024L;

    private static readonly ILog _logger = LogManager.GetLogger(typeof(SettingsResource));

    private readonly IConstantsResource _constantsResource;
    private readonly IProxySettingsUtils _proxySettingsUtils;

    /// <summary>
    /// Every Setting field must also be listed in _settings. LoadSettings, the dump and
    /// IsSetInRegistry see only the settings in that array or in the map built from it.
    /// </summary>
    private readonly Setting<bool> _autoUploadChanges;
    private readonly Setting<bool> _deleteDocumentsInBackend;
    private readonly Setting<int> _fileSizeLimitMB;
    private readonly Setting<int> _downloadRateLimit;
    private readonly Setting<int> _uploadRateLimit;
    private readonly Setting<bool> _useDefaultProxy;
    private readonly Setting<string> _proxyUserName;
    private readonly Setting<string> _proxyPassword;
    private readonly Setting<int> _minimalSpaceLeftOnDeviceInMB;
    private readonly Setting<long> _maxOccupiedDiskSpaceInMB;
    private readonly Setting<string> _keyBindings;
    private readonly Setting<bool> _enableAutoLocks;
    private readonly Setting<bool> _autoLockFeatureEnabled;
    private readonly Setting<string> _autoLockImageWhiteList;
    private readonly Setting<string> _excludeFromDirectoryListing;
    private readonly Setting<string> _overrideBaseDirPath;
    private readonly Setting<bool> _disableUpdates;
    private readonly Setting<bool> _dontShowQuitNotification;
    private readonly Setting<bool> _dontShowDataPathWindowAutomatically;
    private readonly Setting<bool> _dontShowOpenResultInWebClient;
    private readonly Setting<bool> _dontShowStateChangeUpperHierarchyWarning;
    private readonly Setting<bool> _dontShowRemoveDocumentFromCollectionQuestion;
    private readonly Setting<bool> _dontShowDeleteDocumentQuestion;
    private readonly Setting<bool> _dontShowCommonKeyBindWarning;
    private readonly Setting<bool> _dontShowLockedDocumentsWarning;
    private readonly Setting<bool> _criticalUpdateAvailable;
    private readonly Setting<DateTime> _criticalUpdateAvailabilityDate;
    private readonly Setting<string> _searchSelectedTenant;
    private readonly Setting<int> _searchSelectedSearchOrder;

    /// <summary>
    /// The array order is the order LoadSettings refreshes in and the order of the dump lines.
    /// </summary>
    private readonly ISetting[] _settings;
    /// <summary>
    /// Keyed by each setting's Name. ToDictionary throws if two settings share a name, so a
    /// duplicate key makes the constructor fail.
    /// </summary>
    private readonly Dictionary<string, ISetting> _settingsByName;

    /// <summary>
    /// Filled from their registry lists by LoadSettings; the instances stay the same.
    /// </summary>
    private readonly HashSet<string> _ignoreFetchRequestsFrom = new();
    private readonly HashSet<string> _autoLockImageWhiteListSet = new();

    /// <summary>
    /// The constructor reads no value itself. Values come in through LoadSettings or through Get
    /// when the cache is off. The distributor info supplies only the defaults of the two settings
    /// it is passed to.
    /// </summary>
    public SettingsResource(IDbExecutor dbExecutor, IConstantsResource constantsResource, IDistributorInfoResource distributorInfoResource, IProxySettingsUtils proxySettingsUtils)
    {
        _constantsResource = constantsResource;
        _proxySettingsUtils = proxySettingsUtils;

        // Settings an administrator can override in the registry
        _autoUploadChanges = new(SettingKeys.AUTO_UPLOAD_CHANGES,
            () => AppEnvironmentUtils.IsAutoUploadChangesFlagSetInRegistry,
            () => AppEnvironmentUtils.AutoUploadChangesRegistryOverride,
            distributorInfoResource.DefaultAutoUploadChanges);
        // The default comes from the distributor info, as for auto-upload.
        _deleteDocumentsInBackend = new(SettingKeys.DELETE_DOCUMENTS_IN_BACKEND,
            () => AppEnvironmentUtils.IsDeleteDocumentsInBackendFlagSetInRegistry,
            () => AppEnvironmentUtils.DeleteDocumentsInBackendRegistryOverride,
            distributorInfoResource.DefaultDeleteDocumentsInBackend);
        _fileSizeLimitMB = new(SettingKeys.FILE_SIZE_LIMIT_MB,
            () => AppEnvironmentUtils.IsFileSizeLimitSetInRegistry,
            () => AppEnvironmentUtils.FileSizeLimitRegistryOverride);
        _downloadRateLimit = new(SettingKeys.DOWNLOAD_RATE_LIMIT,
            () => AppEnvironmentUtils.IsDownloadLimitFlagSetInRegistry,
            () => AppEnvironmentUtils.DownloadLimitRegistryOverride);
        _uploadRateLimit = new(SettingKeys.UPLOAD_RATE_LIMIT,
            () => AppEnvironmentUtils.IsUploadLimitFlagSetInRegistry,
            () => AppEnvironmentUtils.UploadLimitRegistryOverride);
        // The system's proxy is used unless the user or an administrator turns it off.
        _useDefaultProxy = new(SettingKeys.USE_DEFAULT_PROXY,
            () => AppEnvironmentUtils.IsUseDefaultProxyFlagSetInRegistry,
            () => AppEnvironmentUtils.UseDefaultProxyRegistryOverride,
            true);
        _proxyUserName = new(SettingKeys.PROXY_USERNAME,
            () => AppEnvironmentUtils.IsProxyUsernameFlagSetInRegistry,
            () => AppEnvironmentUtils.ProxyUsernameRegistryOverride);
        _proxyPassword = new(SettingKeys.PROXY_PASSWORD,
            () => AppEnvironmentUtils.IsProxyPasswordFlagSetInRegistry,
            () => AppEnvironmentUtils.ProxyPasswordRegistryOverride,
            isConfidential: true);
        // With nothing stored and no registry value, the threshold falls back to the constant from
        // Constants.
        _minimalSpaceLeftOnDeviceInMB = new(SettingKeys.MINIMAL_SPACE_LEFT_ON_DEVICE_IN_MB,
            () => AppEnvironmentUtils.IsMinSpaceLeftFlagSetInRegistry,
            () => AppEnvironmentUtils.MinSpaceLeftRegistryOverride,
            Constants.GetSpaceToLeaveFreeMinimalThresholdInMB);
        // EnableAutoLocks is the user's choice, with an optional registry override. Whether the
        // feature exists at all is the separate, registry-only _autoLockFeatureEnabled.
        _enableAutoLocks = new(SettingKeys.ENABLE_AUTO_LOCKS,
            () => AppEnvironmentUtils.IsAutoLockSetInRegistry,
            () => AppEnvironmentUtils.AutoLockOverride);

        // Settings only an administrator sets, in the registry
        _maxOccupiedDiskSpaceInMB = new(SettingKeys.MAX_OCCUPIED_DISK_SPACE_IN_MB,
            () => AppEnvironmentUtils.IsMaxSpaceOccupiedFlagSetInRegistry,
            () => AppEnvironmentUtils.MaxSpaceOccupiedRegistryOverride,
            registryOnly: true);
        // The same flag serves as both "set in registry" and value. The setting counts as set in
        // the registry exactly when the feature is enabled, and its value is then true.
        _autoLockFeatureEnabled = new(SettingKeys.AUTO_LOCK_FEATURE_ENABLED,
            () => AppEnvironmentUtils.IsAutoLockFeatureEnabled,
            () => AppEnvironmentUtils.IsAutoLockFeatureEnabled,
            registryOnly: true);
        // Read as one string here; LoadSettings splits it into _autoLockImageWhiteListSet.
        _autoLockImageWhiteList = new(SettingKeys.AUTO_LOCK_IMAGE_WHITELIST,
            () => AppEnvironmentUtils.AutoLockIncludedImageNamesSetInRegistry,
            () => AppEnvironmentUtils.AutoLockIncludedImageNames,
            registryOnly: true);
        // The raw list behind _ignoreFetchRequestsFrom, filled by LoadSettings.
        _excludeFromDirectoryListing = new(SettingKeys.EXCLUDE_FROM_DIRECTORY_LISTING,
            () => AppEnvironmentUtils.ExcludeFromDirectoryListingSetInRegistry,
            () => AppEnvironmentUtils.ExcludeFromDirectoryListing,
            registryOnly: true);
        _overrideBaseDirPath = new(SettingKeys.OVERRIDE_BASE_DIR_PATH,
            () => AppEnvironmentUtils.IsSyncDirPathSetInRegistry,
            () => AppEnvironmentUtils.SyncDirPathRegistryOverride,
            registryOnly: true);
        // "Set in registry" means the updates are disabled.
        _disableUpdates = new(SettingKeys.DISABLE_UPDATES,
            () => AppEnvironmentUtils.AreUpdatesDisabled,
            () => AppEnvironmentUtils.AreUpdatesDisabled,
            registryOnly: true);

        // Settings of the user only
        _keyBindings = new(SettingKeys.KEY_BINDINGS);
        // User-only settings get just a key, with no registry lookups, so nothing in the registry
        // can override them.
        _dontShowQuitNotification = new(SettingKeys.DONT_SHOW_QUIT_NOTIFICATION);
        _dontShowDataPathWindowAutomatically = new(SettingKeys.DONT_SHOW_DATA_PATH_WINDOW_AUTOMATICALLY);
        _dontShowOpenResultInWebClient = new(SettingKeys.DONT_SHOW_OPEN_RESULT_IN_WEB_CLIENT);
        _dontShowStateChangeUpperHierarchyWarning = new(SettingKeys.DONT_SHOW_STATE_CHANGE_UPPER_HIERARCHY_WARNING);
        _dontShowRemoveDocumentFromCollectionQuestion = new(SettingKeys.DONT_SHOW_REMOVE_FROM_COLLECTION_QUESTION);
        _dontShowDeleteDocumentQuestion = new(SettingKeys.DONT_SHOW_DELETE_QUESTION);
        _dontShowCommonKeyBindWarning = new(SettingKeys.DONT_SHOW_COMMON_KEYBIND_WARNING);
        _dontShowLockedDocumentsWarning = new(SettingKeys.DONT_SHOW_LOCKED_DOCUMENTS_WARNING);
        _criticalUpdateAvailable = new(SettingKeys.CRITICAL_UPDATE_AVAIL);
        // DateTime.MinValue is this setting's default value.
        _criticalUpdateAvailabilityDate = new(SettingKeys.CRITICAL_UPDATE_AVAIL_DATE, defaultValue: DateTime.MinValue);
        _searchSelectedTenant = new(SettingKeys.SEARCH_SELECTED_TENANT);
        // -1: no search order chosen yet
        _searchSelectedSearchOrder = new(SettingKeys.SEARCH_SELECTED_SORT_ORDER, defaultValue: -1);

        _settings =
        [
            _autoUploadChanges, _deleteDocumentsInBackend, _fileSizeLimitMB, _downloadRateLimit, _uploadRateLimit,
            _useDefaultProxy, _proxyUserName, _proxyPassword, _minimalSpaceLeftOnDeviceInMB, _maxOccupiedDiskSpaceInMB,
            _keyBindings, _enableAutoLocks, _autoLockFeatureEnabled, _autoLockImageWhiteList, _excludeFromDirectoryListing,
            _overrideBaseDirPath, _disableUpdates, _dontShowQuitNotification, _dontShowDataPathWindowAutomatically,
            _dontShowOpenResultInWebClient, _dontShowStateChangeUpperHierarchyWarning, _dontShowRemoveDocumentFromCollectionQuestion,
            _dontShowDeleteDocumentQuestion, _dontShowCommonKeyBindWarning, _dontShowLockedDocumentsWarning,
            _criticalUpdateAvailable, _criticalUpdateAvailabilityDate, _searchSelectedTenant, _searchSelectedSearchOrder
        ];
        _settingsByName = _settings.ToDictionary(o => o.Name);
        foreach (var setting in _settings)
        {
            // Every setting gets the executor here, before any getter, setter or LoadSettings can
            // reach it.
            setting.SetDbExecutor(dbExecutor);
        }
    }

    /// <summary>
    /// Every getter goes through Get, so it re-reads when the cache is off. Every setter calls
    /// SetValue on the setting directly, without looking at the cache switch.
    /// </summary>
    public bool AutoUploadChanges { get => Get(_autoUploadChanges); set => _autoUploadChanges.SetValue(value); }
    public bool DeleteDocumentsInBackend { get => Get(_deleteDocumentsInBackend); set => _deleteDocumentsInBackend.SetValue(value); }
    public int FileSizeLimitMB { get => Get(_fileSizeLimitMB); set => _fileSizeLimitMB.SetValue(value); }
    public int DownloadRateLimit { get => Get(_downloadRateLimit); set => _downloadRateLimit.SetValue(value); }
    public int UploadRateLimit { get => Get(_uploadRateLimit); set => _uploadRateLimit.SetValue(value); }
    public int MinimalSpaceLeftOnDeviceThresholdInMB { get => Get(_minimalSpaceLeftOnDeviceInMB); set => _minimalSpaceLeftOnDeviceInMB.SetValue(value); }
    /// <summary>
    /// The int MB value is multiplied by the long constant, so the product is a long: 1024 MB gives
    /// 1,073,741,824 bytes.
    /// </summary>
    public long MinimalSpaceLeftOnDeviceThresholdInB => MinimalSpaceLeftOnDeviceThresholdInMB * BYTES_PER_MB;
    public bool UseDefaultProxy { get => Get(_useDefaultProxy); set => _useDefaultProxy.SetValue(value); }
    public string? ProxyUserName { get => Get(_proxyUserName); set => _proxyUserName.SetValue(value); }
    public string? ProxyPassword { get => Get(_proxyPassword); set => _proxyPassword.SetValue(value); }
    public bool DontShowQuitNotification { get => Get(_dontShowQuitNotification); set => _dontShowQuitNotification.SetValue(value); }
    public bool DontShowDataPathWindowAutomatically { get => Get(_dontShowDataPathWindowAutomatically); set => _dontShowDataPathWindowAutomatically.SetValue(value); }
    public bool DontShowLockedDocumentsWarning { get => Get(_dontShowLockedDocumentsWarning); set => _dontShowLockedDocumentsWarning.SetValue(value); }
    public bool DontShowOpenResultInWebClient { get => Get(_dontShowOpenResultInWebClient); set => _dontShowOpenResultInWebClient.SetValue(value); }
    public bool DontShowRemoveDocumentFromCollectionQuestion { get => Get(_dontShowRemoveDocumentFromCollectionQuestion); set => _dontShowRemoveDocumentFromCollectionQuestion.SetValue(value); }
    public bool DontShowDeleteDocumentQuestion { get => Get(_dontShowDeleteDocumentQuestion); set => _dontShowDeleteDocumentQuestion.SetValue(value); }
    public bool DontShowStateChangeUpperHierarchyWarning { get => Get(_dontShowStateChangeUpperHierarchyWarning); set => _dontShowStateChangeUpperHierarchyWarning.SetValue(value); }
    public string? SearchSelectedTenant { get => Get(_searchSelectedTenant); set => _searchSelectedTenant.SetValue(value); }
    public int SearchSelectedSearchOrder { get => Get(_searchSelectedSearchOrder); set => _searchSelectedSearchOrder.SetValue(value); }

    /// <summary>
    /// Key bindings are stored as one string. Each read parses it again, and changing the returned
    /// elements stores nothing. Only assigning the property writes through GetSettingsString and
    /// SetValue.
    /// </summary>
    public KeyBindSetting[] KeyBindings
    {
        get => KeyBindSetting.ParseSettingsString(Get(_keyBindings));
        set => _keyBindings.SetValue(KeyBindSetting.GetSettingsString(value));
    }

    public bool DontShowCommonKeyBindWarning { get => Get(_dontShowCommonKeyBindWarning); set => _dontShowCommonKeyBindWarning.SetValue(value); }
    public bool CriticalUpdateAvailable { get => Get(_criticalUpdateAvailable); set => _criticalUpdateAvailable.SetValue(value); }
    public DateTime CriticalUpdateAvailabilityDate { get => Get(_criticalUpdateAvailabilityDate); set => _criticalUpdateAvailabilityDate.SetValue(value); }
    public bool EnableAutoLocks { get => Get(_enableAutoLocks); set => _enableAutoLocks.SetValue(value); }

    /// <summary>
    /// Returns the live set that LoadSettings clears and refills. A caller holding it sees the new
    /// contents after each load, but nothing in between, even with the cache off.
    /// </summary>
    public HashSet<string> IgnoreFetchRequestsFrom => _ignoreFetchRequestsFrom;

    public HashSet<string> AutoLockImageWhiteList => _autoLockImageWhiteListSet;

    /// <summary>
    /// This setting is registry-only and this class exposes no setter for it.
    /// </summary>
    public bool IsAutoLockFeatureEnabled => Get(_autoLockFeatureEnabled);

    /// <summary>
    /// Computed in long: 2048 MB gives 2,147,483,648 bytes, beyond the int range.
    /// </summary>
    public long MaxSpaceOccupiedOnDeviceInB => Get(_maxOccupiedDiskSpaceInMB) * BYTES_PER_MB;

    /// <summary>
    /// Run this before the name sets are used: only here are they filled.
    /// </summary>
    public void LoadSettings()
    {
        foreach (var setting in _settings)
        {
            setting.Refresh();
        }

        // Both lists hold image file names, compared in lower case by their users.
        FillLowerCaseSet(_ignoreFetchRequestsFrom, _excludeFromDirectoryListing.GetValue<string>());
        // The sets are filled after the refresh loop so they read the new values. GetValue is
        // called directly rather than through Get, so these settings are not refreshed a second
        // time.
        FillLowerCaseSet(_autoLockImageWhiteListSet, _autoLockImageWhiteList.GetValue<string>());

        _logger.Debug("Settings loaded.");
    }

    /// <summary>
    /// Each of the three getters goes through Get, so with the cache off each one refreshes its
    /// setting before the values are handed on.
    /// </summary>
    public void ApplyProxySettings()
    {
        _proxySettingsUtils.ApplyProxySettings(UseDefaultProxy, ProxyUserName, ProxyPassword);
    }

    /// <summary>
    /// One line per setting, in array order; each line's text comes from the setting's ToString.
    /// </summary>
    public string GetSettingsDumpString()
    {
        return string.Join(Environment.NewLine, _settings.Select(o => o.ToString()));
    }

    public string? GetDefaultProxyAddress(Uri targetUri)
    {
        return _proxySettingsUtils.GetDefaultProxyAddress(UseDefaultProxy, targetUri);
    }

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a key whose name belongs to none of
    /// the settings.
    /// </summary>
    public bool IsSetInRegistry(ISettingKey key)
    {
        return _settingsByName[key.Name].IsSetInRegistry;
    }

    /// <summary>
    /// With the settings cache off, every read goes to the registry and the database again.
    /// </summary>
    private T Get<T>(Setting<T> setting) where T : IConvertible
    {
        if (!_constantsResource.UseSettingsCache)
        {
            setting.Refresh();
        }
        // With the cache on, no refresh happens here, and the value is whatever the setting
        // already holds, for example from the last LoadSettings.
        return setting.GetValue<T>();
    }

    /// <summary>
    /// The set is cleared first, so entries from a previous load are gone even when the new list is
    /// empty.
    /// </summary>
    private static void FillLowerCaseSet(HashSet<string> set, string? list)
    {
        set.Clear();
        // A null, empty or whitespace-only list leaves the set empty.
        if (string.IsNullOrWhiteSpace(list))
        {
            return;
        }
        // Entries are lower-cased invariantly before the union, so "Foo.EXE" and "foo.exe"
        // collapse into one entry "foo.exe".
        set.UnionWith(RegistryPatternUtils.ParsePattern(list).Select(o => o.ToLowerInvariant()));
    }
}
