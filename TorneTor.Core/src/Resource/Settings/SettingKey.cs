/*
 * Defines typed setting keys: a key carries only its name as text, while its type parameter fixes
 * the value type that a Setting<T> built from it stores. SettingKeys lists the keys as static
 * fields, and the name string in each is what Setting uses as its lookup name in the database.
 */
using System;

namespace TorneTor.Resource.Settings;

/// <summary>
/// Being a readonly struct with only a name, a default instance has a null Name and ToString
/// returns null.
/// </summary>
public readonly struct SettingKey<T> : ISettingKey where T : IConvertible
{
    public SettingKey(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public override string ToString()
    {
        return Name;
    }
}

/// <summary>
/// Changing a name string here makes a Setting read and write a different database entry, so values
/// stored under the old name are no longer found.
/// </summary>
public static class SettingKeys
{
    public static readonly SettingKey<bool> AUTO_UPLOAD_CHANGES = new("autoUploadChanges");
    public static readonly SettingKey<bool> DELETE_DOCUMENTS_IN_BACKEND = new("deleteDocumentsInBackend");
    /// <summary>
    /// Several sizes carry their unit in the name: megabytes here, and the occupied disk space
    /// limit below is a long rather than an int.
    /// </summary>
    public static readonly SettingKey<int> FILE_SIZE_LIMIT_MB = new("fileSizeLimitMB");
    public static readonly SettingKey<int> DOWNLOAD_RATE_LIMIT = new("downloadRateLimit");
    public static readonly SettingKey<int> UPLOAD_RATE_LIMIT = new("uploadRateLimit");
    public static readonly SettingKey<bool> USE_DEFAULT_PROXY = new("useDefaultProxy");
    public static readonly SettingKey<string> PROXY_USERNAME = new("proxyUserName");
    public static readonly SettingKey<string> PROXY_PASSWORD = new("proxyPassword");
    public static readonly SettingKey<int> MINIMAL_SPACE_LEFT_ON_DEVICE_IN_MB = new("minimalSpaceLeftOnDeviceInMB");
    public static readonly SettingKey<long> MAX_OCCUPIED_DISK_SPACE_IN_MB = new("maxOccupiedDiskSpaceInMB");
    public static readonly SettingKey<string> KEY_BINDINGS = new("keyBindings");
    public static readonly SettingKey<bool> ENABLE_AUTO_LOCKS = new("enableAutoLocks");
    public static readonly SettingKey<bool> AUTO_LOCK_FEATURE_ENABLED = new("enableAutoLockFeature");
    public static readonly SettingKey<string> AUTO_LOCK_IMAGE_WHITELIST = new("autoLockImageWhiteList");
    public static readonly SettingKey<string> EXCLUDE_FROM_DIRECTORY_LISTING = new("excludeFromDirectoryListing");
    public static readonly SettingKey<string> OVERRIDE_BASE_DIR_PATH = new("baseDirPathOverride");
    public static readonly SettingKey<bool> DISABLE_UPDATES = new("disableUpdates");
    /// <summary>
    /// Field names and stored names need not match: this one is stored as
    /// dontShowQuitQuestionDialog, and AUTO_LOCK_FEATURE_ENABLED above as enableAutoLockFeature.
    /// </summary>
    public static readonly SettingKey<bool> DONT_SHOW_QUIT_NOTIFICATION = new("dontShowQuitQuestionDialog");
    public static readonly SettingKey<bool> DONT_SHOW_DATA_PATH_WINDOW_AUTOMATICALLY = new("dontShowDataPathWindowAutomatically");
    public static readonly SettingKey<bool> DONT_SHOW_OPEN_RESULT_IN_WEB_CLIENT = new("dontShowOpenResultInWebClient");
    public static readonly SettingKey<bool> DONT_SHOW_STATE_CHANGE_UPPER_HIERARCHY_WARNING = new("dontShowStateChangeUpperHierarchy");
    public static readonly SettingKey<bool> DONT_SHOW_REMOVE_FROM_COLLECTION_QUESTION = new("dontShowRemoveDocumentFromCollectionQuestion");
    public static readonly SettingKey<bool> DONT_SHOW_DELETE_QUESTION = new("dontShowDeleteDocumentQuestion");
    public static readonly SettingKey<bool> DONT_SHOW_COMMON_KEYBIND_WARNING = new("dontShowCommonKeyBindWarning");
    public static readonly SettingKey<bool> DONT_SHOW_LOCKED_DOCUMENTS_WARNING = new("dontShowLockedDocumentsWarning");
    public static readonly SettingKey<bool> CRITICAL_UPDATE_AVAIL = new("criticalUpdateAvailable");
    /// <summary>
    /// A DateTime value read from the database goes through Convert.ChangeType from its stored
    /// text.
    /// </summary>
    public static readonly SettingKey<DateTime> CRITICAL_UPDATE_AVAIL_DATE = new("criticalUpdateAvailableDate");
    public static readonly SettingKey<string> SEARCH_SELECTED_TENANT = new("searchLastSelectedTenantId");
    public static readonly SettingKey<int> SEARCH_SELECTED_SORT_ORDER = new("searchSelectedSortOrder");
}
