/*
 * Gathers facts about the Windows host and the current process and reads the application's
 * registry overrides, all through static members. Product type, product name, update build
 * revision and FSLogix version are read once from HKLM and cached in static fields; every other
 * property goes back to the registry or the system on each access. Most overrides come in pairs:
 * an Is...SetInRegistry property tells whether a usable value exists, and the matching ...Override
 * property returns it, with numbers clamped at zero. The sync root helpers write extension
 * registrations under Explorer's SyncRootManager key and decode its Flags value.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Windows.ApplicationModel;
using static Vanara.PInvoke.User32;

namespace TorneTor.Utils
{
    public static class AppEnvironmentUtils
    {
        /// <summary>
        /// Bit tested in a sync root's Flags value by QuerySyncRootRegistrationAllowsPinning.
        /// </summary>
        private const int SHELL_ALLOWS_PINNING_BIT = 0x20;
        private const string SYNC_ROOT_FLAGS_VALUE_NAME = "Flags";
        /// <summary>
        /// Value names looked up in the application's registry area through WindowsRegistryUtils by
        /// the properties below.
        /// </summary>
        public const string REGISTRY_DB_DIR = "DbDirPath";
        public const string REGISTRY_DISABLE_UPDATES = "DisableUpdates";
        public const string REGISTRY_DISABLE_PINNING = "DisablePinning";
        public const string REGISTRY_ENABLE_AUTOLOCK_FEATURE = "EnableAutoLock";

        public const string REGISTRY_IGNORED_PATHS = "IgnoredPaths";
        public const string REGISTRY_EXCLUDE_FROM_DIRECTORY_LISTING = "ExcludeFromListingDirectories";
        public const string REGISTRY_AUTO_LOCK_IMAGE_NAMES = "AutoLockIncludedImageNames";

        /// <summary>
        /// Override value names; each is paired with an Is...SetInRegistry presence check and a
        /// reader that returns the value.
        /// </summary>
        public const string REGISTRY_OVERRIDE_BASE_DIR_PATH = "OverrideBaseDirPath";
        public const string REGISTRY_OVERRIDE_AUTO_UPLOAD_CHANGES = "OverrideAutoUploadChanges";
        public const string REGISTRY_OVERRIDE_DELETE_DOCS_IN_BACKEND = "OverrideDeleteDocumentsInBackend";
        public const string REGISTRY_OVERRIDE_FILE_SIZE_LIMIT = "OverrideMaximumFileSizeInMB";
        public const string REGISTRY_OVERRIDE_MIN_SPACE_LEFT = "OverrideMinimalSpaceLeftOnDeviceInMB";
        public const string REGISTRY_OVERRIDE_MAX_SPACE_OCCUPIED = "OverrideMaxSpaceOccupiedOnDeviceInMB";
        public const string REGISTRY_OVERRIDE_USE_DEFAULT_PROXY = "OverrideUseDefaultProxy";
        public const string REGISTRY_OVERRIDE_PROXY_USER = "OverrideProxyUserName";
        public const string REGISTRY_OVERRIDE_PROXY_PASS = "OverrideProxyPassword";
        public const string REGISTRY_OVERRIDE_DL_RATE = "OverrideDownloadRateLimit";
        public const string REGISTRY_OVERRIDE_UL_RATE = "OverrideUploadRateLimit";
        public const string REGISTRY_OVERRIDE_ENABLE_AUTO_LOCK = "OverrideEnableAutoLock";

        /// <summary>
        /// HKLM key paths, read through GetValueAtHklmPath.
        /// </summary>
        private const string WIN_PRODUCT_INFO_KEY = @"SYSTEM\CurrentControlSet\Control\ProductOptions";
        private const string WIN_CURRENT_VERSION_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string MACHINE_GUID_KEY = @"SOFTWARE\Microsoft\Cryptography";
        private const string FSLOGIX_APP_KEY = @"SOFTWARE\FSLogix\Apps";
        /// <summary>
        /// BaseDirPath is written by SaveBaseDir and read by GetSyncDir; DataDirPath is read by
        /// GetDataDir.
        /// </summary>
        private const string REGISTRY_BASE_DIR = "BaseDirPath";
        private const string REGISTRY_DATA_DIR = "DataDirPath";
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(AppEnvironmentUtils));
        #region Windows Environment

        /// <summary>
        /// Lazy caches that are reused for the life of the process once filled; Reset clears only
        /// _winProductType.
        /// </summary>
        private static string _winProductType;
        private static string _winProductName;
        /// <summary>
        /// Nullable so that a cached 0 can be told apart from a value not yet read.
        /// </summary>
        private static int? _winUBR;

        private static string _fsLogixVersion;

        public static bool IsWindows10OrGreater()
        {
            // Major above 9 lets Windows 10 and 11 pass, since both report major 10; Windows 7 and
            // 8.x report 6 and fail.
            return Environment.OSVersion.Version.Major > 9;
        }

        public static bool IsWindowsBetween7And10()
        {
            // Major 6 through 9 covers Windows 7, 8 and 8.1; Windows 10 and later are excluded.
            return Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Major < 10;
        }

        public static string WinProductType
        {
            get
            {
                // ??= reads the registry only while the field is null, with "Unknown" as fallback,
                // so the first result sticks until Reset.
                return _winProductType ??= WindowsRegistryUtils.GetValueAtHklmPath<string>(
                    WIN_PRODUCT_INFO_KEY,
                    "ProductType",
                    "Unknown"
                );
            }
        }

        public static string WinProductName
        {
            get
            {
                // Cached the same way as WinProductType, but Reset does not clear this field.
                return _winProductName ??= WindowsRegistryUtils.GetValueAtHklmPath<string>(
                    WIN_CURRENT_VERSION_KEY,
                    "ProductName",
                    "Unknown"
                );
            }
        }

        /// <summary>
        /// Builds a four-part version whose revision is the registry UBR; e.g. major 10, minor 0,
        /// build 19045 and UBR 3803 give 10.0.19045.3803.
        /// </summary>
        public static Version OSVersion
        {
            get
            {
                var version = Environment.OSVersion.Version;
                return new Version(
                    version.Major,
                    version.Minor,
                    version.Build,
                    WinUBR
                );
            }
        }

        private static int WinUBR
        {
            get
            {
                // The assignment inside ?? stores the result, including a 0 fallback, so the
                // registry is read at most once and .Value below cannot be null.
                var ubr = _winUBR ?? (_winUBR = WindowsRegistryUtils.GetValueAtHklmPath<int>(
                    WIN_CURRENT_VERSION_KEY,
                    "UBR",
                    0
                ));
                return ubr.Value;
            }
        }

        public static bool WinBuildVersionLower18362
        {
            get
            {
                // True only on major 10 with a build below 18362; e.g. build 17763 gives true,
                // 19045 gives false, and any major 6 system gives false.
                return Environment.OSVersion.Version.Major == 10 && Environment.OSVersion.Version.Build < 18362;
            }
        }

        public static string FSLogixVersion
        {
            get
            {
                // The string.Empty fallback is cached like any other result, and ??= does not
                // retry once the field is non-null.
                return _fsLogixVersion ??= WindowsRegistryUtils.GetValueAtHklmPath<string>(
                    FSLOGIX_APP_KEY,
                    "InstallVersion",
                    string.Empty
                );
            }
        }

        public static string[] RegistryCustomIgnoredPaths
        {
            get
            {
                // An absent or empty value yields null rather than an empty array; any other
                // string is split by RegistryPatternUtils.ParsePattern.
                var pattern = WindowsRegistryUtils.GetValueFromAppRegistry<string>(
                    REGISTRY_IGNORED_PATHS,
                    string.Empty
                );
                if (string.IsNullOrEmpty(pattern))
                {
                    return null;
                }
                return RegistryPatternUtils.ParsePattern(pattern);
            }
        }

        /// <summary>
        /// Presence check only; the getter below reads the raw string and passes no fallback.
        /// </summary>
        public static bool ExcludeFromDirectoryListingSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValueInAppRegistry(REGISTRY_EXCLUDE_FROM_DIRECTORY_LISTING);
            }
        }

        public static string ExcludeFromDirectoryListing
        {
            get
            {
                return WindowsRegistryUtils.GetValueFromAppRegistry<string>(
                    REGISTRY_EXCLUDE_FROM_DIRECTORY_LISTING
                );
            }
        }

        public static bool AutoLockIncludedImageNamesSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValueInAppRegistry(REGISTRY_AUTO_LOCK_IMAGE_NAMES);
            }
        }

        public static string AutoLockIncludedImageNames
        {
            get
            {
                return WindowsRegistryUtils.GetValueFromAppRegistry<string>(REGISTRY_AUTO_LOCK_IMAGE_NAMES);
            }
        }

        public static string CurrentUserSID
        {
            get
            {
                try
                {
                    // A null User and any exception both collapse to "Unknown", so callers never
                    // receive null from this property.
                    return WindowsIdentity.GetCurrent().User?.Value ?? "Unknown";
                }
                catch (Exception e)
                {
                    _logger.Warn("Failed to get current user SID", e);
                    return "Unknown";
                }
            }
        }

        public static PackageId PackageId
        {
            get
            {
                try
                {
                    // Package.Current throws when the process has no package identity; that, like
                    // any other failure, is logged and becomes null.
                    return Package.Current.Id;
                }
                catch (Exception e)
                {
                    _logger.Warn("Failed to get package identity", e);
                    return null;
                }
            }
        }

        public static int ProcessSessionId
        {
            get
            {
                try
                {
                    return Process.GetCurrentProcess().SessionId;
                }
                catch (Exception e)
                {
                    _logger.Warn("Failed to get process session ID", e);
                    // -1 stands for a session ID that could not be read.
                    return -1;
                }
            }
        }

        public static bool IsUserInteractiveSession
        {
            get
            {
                return Environment.UserInteractive;
            }
        }

        public static bool IsRemoteDesktopSession
        {
            get
            {
                try
                {
                    // SM_REMOTESESSION is nonzero inside a Remote Desktop session; a failed call
                    // is logged and counted as a local session.
                    return GetSystemMetrics(SystemMetric.SM_REMOTESESSION) != 0;
                }
                catch (Exception e)
                {
                    _logger.Warn("Failed to determine whether remote session", e);
                    return false;
                }
            }
        }

        public static string MachineGUID
        {
            get
            {
                // Not cached; every access reads the registry again, with string.Empty passed as
                // the fallback.
                return WindowsRegistryUtils.GetValueAtHklmPath<string>(
                    MACHINE_GUID_KEY,
                    "MachineGuid",
                    string.Empty
                );
            }
        }

        public static string MachineName
        {
            get
            {
                return Environment.MachineName;
            }
        }

        public static bool IsPinningDisabled
        {
            get
            {
                // The three feature switches use HasFlagEnabledInAppRegistry, whereas the
                // overrides below check for a valid typed value.
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_DISABLE_PINNING);
            }
        }

        public static bool IsAutoLockFeatureEnabled
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_ENABLE_AUTOLOCK_FEATURE);
            }
        }

        public static bool AreUpdatesDisabled
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_DISABLE_UPDATES);
            }
        }

        public static bool IsAutoUploadChangesFlagSetInRegistry
        {
            get
            {
                // The override getter returns false both for an explicit false and for a missing
                // value, so callers need this check to tell the two apart.
                return WindowsRegistryUtils.HasAnyValidValueInAppRegistry<bool>(REGISTRY_OVERRIDE_AUTO_UPLOAD_CHANGES);
            }
        }

        public static bool AutoUploadChangesRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils
                    .GetValueFromAppRegistry<bool>(
                        REGISTRY_OVERRIDE_AUTO_UPLOAD_CHANGES,
                        false
                    );
            }
        }

        public static bool IsDeleteDocumentsInBackendFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValidValueInAppRegistry<bool>(REGISTRY_OVERRIDE_DELETE_DOCS_IN_BACKEND);
            }
        }

        public static bool DeleteDocumentsInBackendRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils
                    .GetValueFromAppRegistry<bool>(
                        REGISTRY_OVERRIDE_DELETE_DOCS_IN_BACKEND,
                        false
                    );
            }
        }

        public static bool IsFileSizeLimitSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValidValueInAppRegistry<int>(REGISTRY_OVERRIDE_FILE_SIZE_LIMIT);
            }
        }

        public static int FileSizeLimitRegistryOverride
        {
            get
            {
                // Negative registry numbers are clamped by Math.Max, e.g. -5 gives 0, and a
                // missing value falls back to 0.
                return Math.Max(
                    0,
                    WindowsRegistryUtils.GetValueFromAppRegistry<int>(
                        REGISTRY_OVERRIDE_FILE_SIZE_LIMIT,
                        0
                    )
                );
            }
        }

        public static bool IsMinSpaceLeftFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValidValueInAppRegistry<int>(REGISTRY_OVERRIDE_MIN_SPACE_LEFT);
            }
        }

        public static int MinSpaceLeftRegistryOverride
        {
            get
            {
                // A missing value falls back to
                // Config.Constants.GetSpaceToLeaveFreeMinimalThresholdInMB before the clamp at 0.
                return Math.Max(
                    0,
                    WindowsRegistryUtils.GetValueFromAppRegistry<int>(
                        REGISTRY_OVERRIDE_MIN_SPACE_LEFT,
                        Config.Constants.GetSpaceToLeaveFreeMinimalThresholdInMB
                    )
                );
            }
        }

        public static bool IsMaxSpaceOccupiedFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValidValueInAppRegistry<long>(REGISTRY_OVERRIDE_MAX_SPACE_OCCUPIED);
            }
        }

        public static long MaxSpaceOccupiedRegistryOverride
        {
            get
            {
                // The -1 fallback is clamped by Math.Max, so a missing value returns 0, the same
                // as an explicit 0; the int result widens to long.
                return Math.Max(
                    0,
                    WindowsRegistryUtils.GetValueFromAppRegistry<int>(
                        REGISTRY_OVERRIDE_MAX_SPACE_OCCUPIED,
                        -1
                    )
                );
            }
        }

        public static bool IsUseDefaultProxyFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValidValueInAppRegistry<bool>(REGISTRY_OVERRIDE_USE_DEFAULT_PROXY);
            }
        }

        public static bool UseDefaultProxyRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils
                    .GetValueFromAppRegistry<bool>(
                        REGISTRY_OVERRIDE_USE_DEFAULT_PROXY,
                        false
                    );
            }
        }

        public static bool IsProxyUsernameFlagSetInRegistry
        {
            get
            {
                // Presence is tested for a non-empty string, while the getter below also turns
                // whitespace-only strings into null.
                return WindowsRegistryUtils.HasAnyNonEmptyStringValueInAppRegistry(REGISTRY_OVERRIDE_PROXY_USER);
            }
        }

        public static string ProxyUsernameRegistryOverride
        {
            get
            {
                return GetStringValueIfNotEmptyOrWhiteSpace(REGISTRY_OVERRIDE_PROXY_USER);
            }
        }

        public static bool IsProxyPasswordFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyNonEmptyStringValueInAppRegistry(REGISTRY_OVERRIDE_PROXY_PASS);
            }
        }

        public static string ProxyPasswordRegistryOverride
        {
            get
            {
                return GetStringValueIfNotEmptyOrWhiteSpace(REGISTRY_OVERRIDE_PROXY_PASS);
            }
        }

        public static bool IsUploadLimitFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValidValueInAppRegistry<int>(REGISTRY_OVERRIDE_UL_RATE);
            }
        }

        public static int UploadLimitRegistryOverride
        {
            get
            {
                // Rate limits are clamped like the file size limit: anything below 0 becomes 0,
                // and a missing value gives 0.
                return Math.Max(
                    0,
                    WindowsRegistryUtils.GetValueFromAppRegistry<int>(
                        REGISTRY_OVERRIDE_UL_RATE,
                        0
                    )
                );
            }
        }

        public static bool IsDownloadLimitFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValidValueInAppRegistry<int>(REGISTRY_OVERRIDE_DL_RATE);
            }
        }

        public static int DownloadLimitRegistryOverride
        {
            get
            {
                return Math.Max(
                    0,
                    WindowsRegistryUtils.GetValueFromAppRegistry<int>(
                        REGISTRY_OVERRIDE_DL_RATE,
                        0
                    )
                );
            }
        }

        public static bool IsSyncDirPathSetInRegistry
        {
            get
            {
                // A non-empty OverrideBaseDirPath takes precedence over the stored base directory
                // in GetSyncDir.
                return WindowsRegistryUtils.HasAnyNonEmptyStringValueInAppRegistry(REGISTRY_OVERRIDE_BASE_DIR_PATH);
            }
        }

        public static string SyncDirPathRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils.GetPathFromAppRegistry(REGISTRY_OVERRIDE_BASE_DIR_PATH);
            }
        }

        public static bool IsAutoLockSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasAnyValidValueInAppRegistry<bool>(REGISTRY_OVERRIDE_ENABLE_AUTO_LOCK);
            }
        }

        public static bool AutoLockOverride
        {
            get
            {
                return WindowsRegistryUtils
                    .GetValueFromAppRegistry<bool>(
                        REGISTRY_OVERRIDE_ENABLE_AUTO_LOCK,
                        false
                    );
            }
        }

        public static void SaveBaseDir(string baseDir)
        {
            // Written through the local HKCU helper; GetSyncDir ignores this value while an
            // override path is set.
            WindowsRegistryUtils.SetValueAtLocalHkcuPath(REGISTRY_BASE_DIR, baseDir);
        }

        /// <summary>
        /// Override first: with OverrideBaseDirPath set, the stored BaseDirPath is not consulted at
        /// all.
        /// </summary>
        public static string GetSyncDir()
        {
            if (!IsSyncDirPathSetInRegistry)
            {
                return WindowsRegistryUtils.GetPathFromAppRegistry(REGISTRY_BASE_DIR);
            }
            return SyncDirPathRegistryOverride;
        }

        public static void RemoveUserBaseDir()
        {
            // Removes the value that SaveBaseDir writes.
            WindowsRegistryUtils.RemoveValueFromAppLocalHkcuPath(REGISTRY_BASE_DIR);
        }

        public static string GetDataDir()
        {
            return WindowsRegistryUtils.GetPathFromAppRegistry(REGISTRY_DATA_DIR);
        }

        public static string GetDbDir()
        {
            return WindowsRegistryUtils.GetPathFromAppRegistry(REGISTRY_DB_DIR);
        }

        public static void Reset()
        {
            _winProductType = null;
        }

        #endregion

        /// <summary>
        /// Stores the CLSID, braced by the "B" format, as a value named extensionName under the
        /// root's SyncRootManager key. The method never throws: a missing key, denied access and
        /// any other error are each logged and the method returns.
        /// </summary>
        public static void RegisterSyncRootExtension(string syncRootId, string extensionName, Guid clsid)
        {
            // Path.Combine joins with a backslash on Windows, which matches registry key syntax.
            string syncRootRegOwnerPath = System.IO.Path.Combine(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager",
                syncRootId
            );
            try
            {
                // The key is opened writable, so missing rights surface as the access exceptions
                // caught below; the using block closes the key.
                using (var syncRootRegOwnerKey = Registry.LocalMachine.OpenSubKey(syncRootRegOwnerPath, true))
                {
                    // OpenSubKey returns null when the key does not exist, so the sync root's key
                    // must already be present.
                    if (syncRootRegOwnerKey == null)
                    {
                        _logger.Warn(
                            $"Failed to register sync root extension \"{extensionName}\". Failed to open registry key @ \"{syncRootRegOwnerPath}\""
                        );
                        return;
                    }
                    syncRootRegOwnerKey.SetValue(extensionName, clsid.ToString("B"));
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                _logger.Warn($"Failed to register sync root extension \"{extensionName}\". Access to \"{syncRootRegOwnerPath}\" is denied.", e);
            }
            catch (Exception e)
            {
                _logger.Warn($"Unexpected error while trying to register sync root extension \"{extensionName}\".", e);
            }
        }

        /// <summary>
        /// Returns null when Flags is unreadable, otherwise whether bit 0x20 is set; e.g. 0x22
        /// gives true and 0x02 gives false.
        /// </summary>
        public static bool? QuerySyncRootRegistrationAllowsPinning(string syncRootId)
        {
            var syncRootRegOwnerPath = System.IO.Path.Combine(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager",
                syncRootId
            );
            // The -1 fallback lets any negative result stand for an unreadable value.
            var flags = WindowsRegistryUtils.GetValueAtHklmPath(syncRootRegOwnerPath, SYNC_ROOT_FLAGS_VALUE_NAME, -1);
            if (flags < 0)
            {
                return null;
            }

            return (flags & SHELL_ALLOWS_PINNING_BIT) != 0;
        }

        /// <summary>
        /// Returns the registry string unchanged, without trimming, unless it is null, empty or
        /// whitespace; e.g. "  " gives null.
        /// </summary>
        private static string GetStringValueIfNotEmptyOrWhiteSpace(string key)
        {
            var value = WindowsRegistryUtils.GetValueFromAppRegistry<string>(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            return value;
        }
    }
}
