namespace TorneTor.Resource.Settings;

public interface ISettingsResource
{
    bool AutoUploadChanges { get; set; }
    bool DeleteDocumentsInBackend { get; set; }
    int FileSizeLimitMB { get; set; }
    int DownloadRateLimit { get; set; }
    int UploadRateLimit { get; set; }
    int MinimalSpaceLeftOnDeviceThresholdInMB { get; set; }
    /// <summary>
    /// Derived from the MB setting and read-only, for example 10 MB gives 10485760 bytes if binary
    /// megabytes are used.
    /// </summary>
    long MinimalSpaceLeftOnDeviceThresholdInB { get; }
    bool UseDefaultProxy { get; set; }
    string? ProxyUserName { get; set; }
    /// <summary>
    /// The proxy credentials may be null when no proxy authentication is set.
    /// </summary>
    string? ProxyPassword { get; set; }
    bool DontShowQuitNotification { get; set; }
    bool DontShowDataPathWindowAutomatically { get; set; }
    bool DontShowLockedDocumentsWarning { get; set; }

    bool DontShowOpenResultInWebClient { get; set; }

    bool DontShowRemoveDocumentFromCollectionQuestion { get; set; }

    bool DontShowDeleteDocumentQuestion { get; set; }

    bool DontShowStateChangeUpperHierarchyWarning { get; set; }

    string? SearchSelectedTenant { get; set; }
    int SearchSelectedSearchOrder { get; set; }
    KeyBindSetting[] KeyBindings { get; set; }

    bool DontShowCommonKeyBindWarning { get; set; }

    bool CriticalUpdateAvailable { get; set; }

    DateTime CriticalUpdateAvailabilityDate { get; set; }

    bool EnableAutoLocks { get; set; }

    /// <summary>
    /// These sets have getters only, so callers change their contents rather than replacing the
    /// sets.
    /// </summary>
    HashSet<string> IgnoreFetchRequestsFrom { get; }

    HashSet<string> AutoLockImageWhiteList { get; }

    bool IsAutoLockFeatureEnabled { get; }

    long MaxSpaceOccupiedOnDeviceInB { get; }

    /// <summary>
    /// Re-Reads all setting values from existing Providers, overwriting all in-memory setting values,
    /// e.g. overwriting modified values which haven't yet been written successfully to their given provider
    /// </summary>
    void LoadSettings();

    /// <summary>
    /// Applies the current proxy settings. After LoadSettings, call this again for a reloaded proxy
    /// to take effect.
    /// </summary>
    void ApplyProxySettings();

    string GetSettingsDumpString();

    /// <summary>
    /// Gets Url of the proxy, which should be used when using the given URI. Null if no default proxy should be
    /// used for the URI, e.g. either no network proxy is configured or the url is part of the bypass-list ("*;<local>")
    /// </summary>
    /// <param name="targetUri">the address to check the proxy for</param>
    /// <returns>null or the address of the proxy.</returns>
    string? GetDefaultProxyAddress(Uri targetUri);

    /// <summary>
    /// Returns wether or not the setting was configured via the windows registry.
    /// </summary>
    bool IsSetInRegistry(ISettingKey key);

}
