/*
 * Serves as the application's settings facade: most static properties read a named key from the
 * process-wide app settings through PropertyUtils and convert it to a string, int, bool, TimeSpan
 * or path on each access. The static constructor runs before the first use of any static property
 * or method, and it fixes the order the rest depends on. It loads the install-directory config
 * file, optionally overlays a developer config file, detects whether the process runs packaged
 * (UWP), and then captures the application version. Path properties expand a configured format and
 * insert AppFolderName, and the packaged variants switch to the package's own folders under UWP.
 * Only the version and the packaged local data path are held in fields; every other value is
 * re-read per call.
 */
using System;
using System.IO;
using System.Reflection;
using TorneTor.Common.Utils;
using TorneTor.Utils;
using DesktopBridge;
using Microsoft.Win32;

namespace TorneTor.Config
{
    /// <summary>
    ///     Defines constants to be used throughout the application.
    /// </summary>
    public static class Constants {
        public const string INITIAL_SYNC_NOTIFICATION_TAG = "initial_sync_warning";

        public const string LOG_DIR_NAME = "log";
        /// <summary>
        /// Combined with LogDirPath to form LogFilePath.
        /// </summary>
        private const string LOG_FILE_NAME = "client.log";
        /// <summary>
        /// Fallback for DefaultDataFolderName when the defaultDataFolderName setting is absent.
        /// </summary>
        private const string DATA = "Data";
        public const string SYNC_ROOT_MANAGER_REG_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";
        public const string USER_SYNC_ROOTS_SUB_KEY = "UserSyncRoots";

        #region configuration constants

        /// <summary>
        /// Every constant in this region is the name of a key in the app settings, not its value;
        /// the value comes from the loaded config file or files at read time, and a key that no
        /// loaded file defines reads back as null.
        /// </summary>
        private const string RESOURCE_ASSEMBLY_NAME = "resourceAssemblyName";

        private const string REST_SERVER_URI = "restServerUri";
        private const string AUTH_SERVER_URI = "authServerUri";
        private const string BATCH_SERVER_URI = "batchServerUri";
        private const string UPLOAD_CLIENT_URI = "uploadClientUri";

        /// <summary>
        /// Each path format value is expanded for environment variables and made absolute, then
        /// used as a string.Format pattern whose {0} receives AppFolderName (SyncFolderName for the
        /// sync dir).
        /// </summary>
        private const string SYNC_DIR_PATH_FORMAT = "syncDirPathFormat";
        private const string LOCAL_DATA_PATH_FORMAT = "localDataPathFormat";
        private const string ROAMING_DATA_PATH_FORMAT = "roamingDataPathFormat";
        private const string COMMON_DATA_PATH_FORMAT = "commonDataPathFormat";
        private const string DEVELOPER_CONFIG_FILE_PATH_FORMAT = "developerConfigFilePathFormat";
        private const string APP_FOLDER_NAME = "appFolderName";
        private const string INTERCOM_NAME = "intercomName";
        private const string SYNC_FOLDER_NAME = "syncFolderName";
        private const string DEFAULT_DATA_FOLDER_NAME = "defaultDataFolderName";
        private const string DB_FILE_NAME = "dbFileName";
        private const string LOCK_FILE_NAME = "lockFileName";

        private const string HKLM_REGISTRY_PATH = "hklmRegistryPath";
        private const string HKCU_REGISTRY_PATH = "hkcuRegistryPath";
        private const string DB_INIT_RETRY_INTERVAL_MILLIS = "dbInitRetryIntervalMillis";
        private const string DB_TIMEOUT_SECONDS = "dbTimeoutSeconds";
        private const string DB_TRANSACTION_TIMEOUT_SECONDS = "dbTransactionTimeoutSeconds";
        private const string DB_USE_WAL = "dbUseWAL";
        private const string DB_USE_POOLING = "dbUsePooling";
        private const string DB_DEFAULT_USE_FOREIGN_KEYS = "dbDefaultUseForeignKeys";

        /// <summary>
        /// The interval and delay keys here hold milliseconds and their getters wrap them in
        /// TimeSpan; upstreamSyncPauseOnErrorSeconds and the two document count keys come back as
        /// plain ints.
        /// </summary>
        private const string FILE_TRANSFER_INTERVAL = "fileTransferInterval";
        private const string FILE_SYSTEM_EVENT_PROCESSING_DELAY = "fileSystemEventProcessingDelay";
        private const string FILE_SYSTEM_EVENT_FLUSH_CHECK_INTERVAL = "fileSystemEventFlushCheckInterval";
        private const string SYNC_SERVICES_INTERVAL = "syncServicesInterval";
        private const string TIMELINE_SYNC_INTERVAL = "timelineSyncInterval";
        private const string AUTO_LOCK_SYNC_INTERVAL = "autoLockSyncInterval";
        private const string AUTO_LOCK_HANDLE_DELAY = "autoLockHandleDelay";
        private const string UPSTREAM_SYNC_DELAY = "upstreamSyncDelay";
        private const string UPSTREAM_SYNC_PAUSE_ON_ERROR_SECONDS = "upstreamSyncPauseOnErrorSeconds";
        private const string MAX_DOCUMENTS_FETCHED_PER_FOLDER = "maxDocumentsFetchedPerFolder";
        private const string DOCUMENTS_FETCH_BATCH_SIZE = "documentFetchBatchSize";
        private const string GUEST_ROLE_CHECK_INTERVAL = "guestRoleCheckInterval";
        private const string CONNECTIVITY_CHECK_INTERVAL = "connectivityCheckInterval";
        private const string ICON_OVERLAY_REFRESH_INTERVAL = "iconOverlayRefreshInterval";

        private const string MAX_CONCURRENT_TRANSFERS = "maxConcurrentTransfers";
        private const string MAX_CONCURRENT_CONNECTIONS = "maxConcurrentConnections";

        private const string ERROR_REPORT_LOG_LINES = "errorReportLogLines";
        private const string APP_STARTUP_DELAY_ON_AUTOSTART = "applicationStartupDelayOnAutostart";

        private const string PERFORMANCE_LOG_THRESHOLD = "performanceLogThreshold";

        // Cached filesystem space guard
        private const string SPACE_TO_LEAVE_FREE_MINIMAL_THRESHOLD_IN_MB = "spaceToLeaveFreeMinimalThresholdInMB";

        private const string REGISTER_SYNC_ROOT_WITH_SEARCH_INDEXER = "registerSyncRootWithSearchIndexer";

        // Shell Integration
        private const string REGISTER_SHELL_EXTENSIONS = "registerShellExtensions";

        private const string REGISTER_SYNC_PROVIDER_WITH_SHELL = "registerSyncProviderWithShell";

        // automatic background update check
        private const string UPDATE_CHECK_BACKGROUND_INTERVAL_SECONDS = "updateCheckBackgroundIntervalSeconds";
        private const string UPDATE_CHANNEL = "updateChannel";

        private const string ENABLE_PERMISSION_HANDLING = "enablePermissionHandling";

        private const string ENABLE_DELETE_FOLDER_WITH_CHILDREN = "enableDeleteFolderWithChildren";

        private const string CF_PROVIDER_ID = "cfProviderID";
        private const string CF_PROVIDER_NAME = "cfProviderName";
        private const string CF_PROVIDER_ACCOUNT_NAME = "cfProviderAccountName";
        private const string CF_PROVIDER_DISPLAY_NAME = "cfProviderDisplayName";

        /// <summary>
        /// Unlike the other timing keys, this one is read as seconds, through TimeSpan.FromSeconds
        /// in ClipboardDelay.
        /// </summary>
        private const string CLIPBOARD_DELAY_SECONDS = "clipboardDelaySeconds";

        private const string FETCH_PLACEHOLDERS_BLOCKED_REDUCE_LOG_SPAM =
            "fetchPlaceholdersBlockedReduceLogSpam";

        private const string DISABLE_CERTIFICATE_CHECK = "disableCertificateCheck";

        private const string REPORT_BAD_EXIT = "reportBadExit";
        private const string EXIT_ON_CRITICAL = "exitOnCritical";

        private const string UI_CULTURE_OVERRIDE = "uiCultureOverride";

        private const string OBFUSCATE_LOGS = "obfuscateLogs";

        private const string MUTEX_NAME = "mutexName";

        private const string UNOWNED_DOCUMENT_DELETION_PROCESS_BLACKLIST =
            "unownedDocumentDeletionProcessBlacklist";

        private const string USE_SETTINGS_CACHE = "useSettingsCache";

        #endregion

        #region dynamic properties

        /// <summary>
        /// Created in the static constructor and used there only to detect packaged execution.
        /// </summary>
        private static readonly DesktopBridge.Helpers _desktopBridgeHelper;
        /// <summary>
        /// Captured once at type initialization; every UWP branch in this class reads this flag, so
        /// the choice of paths and version source stays fixed for the life of the process.
        /// </summary>
        private static readonly bool _isRunningAsUwp;

        static Constants() {
            _desktopBridgeHelper = new DesktopBridge.Helpers();

            // Must come first, because AppFolderName and the developer path format below are read
            // from this file. A missing file throws, which fails type initialization, so every
            // later access to Constants throws TypeInitializationException.
            PropertyUtils.EnsureLoadPropertiesFile();

            // dev override properties
            if (PropertyUtils.GetPathProperty(DEVELOPER_CONFIG_FILE_PATH_FORMAT) != null) {
                // The developer path format takes AppFolderName as {0}; e.g. an expanded format of
                // C:\Cfg\{0}\dev.config with AppFolderName "App" gives C:\Cfg\App\dev.config.
                string devConfigFileAbsPath =
                    string.Format(
                        PropertyUtils.GetPathProperty(DEVELOPER_CONFIG_FILE_PATH_FORMAT),
                        AppFolderName);
                // A developer file that is configured but absent is skipped, and startup continues
                // on the base settings alone.
                if (System.IO.File.Exists(devConfigFileAbsPath)) {
                    // Developer values are copied over the base settings key by key, so any key
                    // present here wins for every later read; IsUsingDevProps becomes true only
                    // when this file holds at least one setting.
                    IsUsingDevProps = PropertyUtils.LoadDeveloperProperties(devConfigFileAbsPath);
                }
            }

            // Detected after the config has loaded; PackagedLocalDataPath, PackagedRoamingDataPath
            // and the version source below all branch on it.
            _isRunningAsUwp = _desktopBridgeHelper.IsRunningAsUwp();

            // Read last, so a developer override of hklmRegistryPath already applies; packaged
            // runs take the version from the package identity instead of the registry.
            _applicationVersion = _isRunningAsUwp ? GetApplicationVersionFromPackage() : GetApplicationVersionFromRegistry();
        }

        public static bool IsRunningUwp { get { return _isRunningAsUwp; } }

        public static string ResourceAssemblyName {
            get { return PropertyUtils.GetProperty(RESOURCE_ASSEMBLY_NAME); }
        }

        /// <summary>
        ///     The time interval to retry accessing the local DB if previous retry has failed, in milliseconds.
        /// </summary>
        public static int DbInitRetryIntervalMillis {
            // A missing key reads as 0, because Convert.ToInt32 turns a null string into 0, while
            // a non-numeric value throws FormatException on every read.
            get { return PropertyUtils.GetIntProperty(DB_INIT_RETRY_INTERVAL_MILLIS); }
        }

        public static int DbTimeoutSeconds {
            get { return PropertyUtils.GetIntProperty(DB_TIMEOUT_SECONDS); }
        }

        public static int DbTransactionTimeoutSeconds
        {
            get { return PropertyUtils.GetIntProperty(DB_TRANSACTION_TIMEOUT_SECONDS); }
        }

        public static bool DbUseWAL
        {
            // GetBoolValue is used without a default here, so anything other than a parseable
            // "true" or "false" reads as false.
            get { return PropertyUtils.GetBoolValue(DB_USE_WAL); }
        }

        public static bool DbUsePooling
        {
            get { return PropertyUtils.GetBoolValue(DB_USE_POOLING); }
        }

        public static bool DbDefaultUseForeignKeys
        {
            get { return PropertyUtils.GetBoolValue(DB_DEFAULT_USE_FOREIGN_KEYS); }
        }

        public static int AppStartupDelayOnAutoStart {
            get { return PropertyUtils.GetIntProperty(APP_STARTUP_DELAY_ON_AUTOSTART); }
        }
        public static int MaxConcurrentConnections {
            get { return PropertyUtils.GetIntProperty(MAX_CONCURRENT_CONNECTIONS); }
        }

        public static int MaxConcurrentTransfers {
            get { return PropertyUtils.GetIntProperty(MAX_CONCURRENT_TRANSFERS); }
        }

        public static TimeSpan PerformanceLogThreshold {
            // The setting is in milliseconds; e.g. 500 gives a half-second threshold.
            get { return TimeSpan.FromMilliseconds(PropertyUtils.GetIntProperty(PERFORMANCE_LOG_THRESHOLD)); }
        }

        /// <summary>
        ///     The time interval to sync services like app status and filter settings, in milliseconds.
        /// </summary>
        public static TimeSpan SyncServicesInterval {
            get {
                // e.g. syncServicesInterval = 60000 gives a one-minute TimeSpan, and a missing key
                // gives TimeSpan.Zero.
                return TimeSpan.FromMilliseconds(
                                                 PropertyUtils.GetIntProperty(SYNC_SERVICES_INTERVAL));
            }
        }

        /// <summary>
        ///     The time interval to run file transfer(upstream), in milliseconds.
        /// </summary>
        public static TimeSpan FileTransferInterval {
            get {
                return TimeSpan.FromMilliseconds(PropertyUtils.GetIntProperty(FILE_TRANSFER_INTERVAL));
            }
        }

        /// <summary>
        ///     The time interval to sync timeline, in milliseconds.
        /// </summary>
        public static TimeSpan TimelineSyncInterval {
            get {
                return TimeSpan.FromMilliseconds(PropertyUtils.GetIntProperty(TIMELINE_SYNC_INTERVAL));
            }
        }

        /// <summary>
        ///     The time interval to sync AutoLocks, in milliseconds.
        /// </summary>
        public static TimeSpan AutoLockSyncInterval {
            get {
                return TimeSpan.FromMilliseconds(
                                                 PropertyUtils.GetIntProperty(AUTO_LOCK_SYNC_INTERVAL));
            }
        }

        /// <summary>
        ///     The delay to handle AutoLock, in milliseconds. 
        /// </summary>
        public static TimeSpan AutoLockHandleDelay
        {
            get {
                return TimeSpan.FromMilliseconds(
                        PropertyUtils.GetIntProperty(AUTO_LOCK_HANDLE_DELAY));
            }
        }

        /// <summary>
        ///     The time interval to process file system events(except move events), in milliseconds. 
        /// </summary>
        public static TimeSpan FileSystemEventProcessingDelay {
            get {
                return TimeSpan.FromMilliseconds(
                                                 PropertyUtils.GetIntProperty(
                                                                              FILE_SYSTEM_EVENT_PROCESSING_DELAY));
            }
        }

        public static TimeSpan FileSystemEventFlushCheckInterval {
            get {
                return TimeSpan.FromMilliseconds(PropertyUtils.GetIntProperty(FILE_SYSTEM_EVENT_FLUSH_CHECK_INTERVAL));
            }
        }

        public static TimeSpan UpstreamSyncDelay {
            get {
                return TimeSpan.FromMilliseconds(PropertyUtils.GetIntProperty(UPSTREAM_SYNC_DELAY));
            }
        }


        /// <summary>
        ///     The time interval to check network connection, in milliseconds.
        /// </summary>
        public static TimeSpan ConnectivityCheckInterval {
            get {
                return TimeSpan.FromMilliseconds(PropertyUtils.GetIntProperty(CONNECTIVITY_CHECK_INTERVAL));
            }
        }

        /// <summary>
        ///     The time interval to check the user's guest role, in milliseconds.
        /// </summary>
        public static TimeSpan GuestRoleCheckInterval {
            get {
                return TimeSpan.FromMilliseconds(PropertyUtils.GetIntProperty(GUEST_ROLE_CHECK_INTERVAL));
            }
        }

        public static TimeSpan IconOverlayRefreshInterval {
            get
            {
                return TimeSpan.FromMilliseconds(PropertyUtils.GetIntProperty(ICON_OVERLAY_REFRESH_INTERVAL));
            }
        }

        public static bool RegisterSyncRootWithSearchIndexer {
            get { return PropertyUtils.GetBoolValue(REGISTER_SYNC_ROOT_WITH_SEARCH_INDEXER); }
        }

        public static bool DisableCertificateCheck {
            get { return PropertyUtils.GetBoolValue(DISABLE_CERTIFICATE_CHECK); }
        }

        public static bool ReportBadExit {
            get { return PropertyUtils.GetBoolValue(REPORT_BAD_EXIT); }
        }

        public static bool ExitOnCritical {
            get { return PropertyUtils.GetBoolValue(EXIT_ON_CRITICAL); }
        }

        public static string RestServerUri
        {
            get
            {
                // Read and validated on every access, so a bad value surfaces as an exception at
                // the caller rather than at startup.
                string restServerUri = PropertyUtils.GetProperty(REST_SERVER_URI);
                // Blank covers null (missing key), empty and whitespace-only values; each throws
                // ArgumentException naming the key.
                ThrowIf.Property.IsBlank(restServerUri, REST_SERVER_URI);
                ValidateServerUri(restServerUri);
                return restServerUri;
            }
        }

        public static string AuthServerUri
        {
            get
            {
                string authServerUri = PropertyUtils.GetProperty(AUTH_SERVER_URI);
                ThrowIf.Property.IsBlank(authServerUri, AUTH_SERVER_URI);
                ValidateServerUri(authServerUri);
                return authServerUri;
            }
        }

        public static string BatchServerUri
        {
            get
            {
                string batchServerUri = PropertyUtils.GetProperty(BATCH_SERVER_URI);
                ThrowIf.Property.IsBlank(batchServerUri, BATCH_SERVER_URI);
                // Returns the value after the blank check alone, with no scheme check.
                return batchServerUri;
            }
        }

        public static string UploadClientUri
        {
            get
            {
                string uploadClientUri = PropertyUtils.GetProperty(UPLOAD_CLIENT_URI);
                ThrowIf.Property.IsBlank(uploadClientUri, UPLOAD_CLIENT_URI);
                ValidateServerUri(uploadClientUri);
                return uploadClientUri;
            }
        }

        private static void ValidateServerUri(string uri)
        {
            if (new Uri(uri).Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("Uri \"" + uri + "\" must use https!");
            }
        }

        public static string UiCultureOverride {
            get {
                return PropertyUtils.GetProperty(UI_CULTURE_OVERRIDE);
            }
        }

        public static bool ObfuscateLogs {
            get {
                // Defaults to true: only a parseable "false" turns this off, and a missing or
                // malformed value leaves it on.
                return PropertyUtils.GetBoolValue(OBFUSCATE_LOGS, true);
            }
        }

        public static string DefaultSyncDir {
            get {
                // Throws ArgumentNullException from string.Format when syncDirPathFormat is
                // missing, because GetPathProperty then returns null; {0} receives SyncFolderName.
                return string.Format(PropertyUtils.GetPathProperty(SYNC_DIR_PATH_FORMAT),
                                     SyncFolderName);
            }
        }

        public static string DefaultDataDir
        {
            get
            {
                // Sits under PackagedLocalDataPath, so it moves into the package's local cache
                // folder under UWP; e.g. outside UWP with no defaultDataFolderName setting the
                // result is LocalDataPath plus \Data.
                return Path.Combine(PackagedLocalDataPath, DefaultDataFolderName);
            }
        }

        private static string DefaultDataFolderName {
            get {
                return PropertyUtils.GetProperty(DEFAULT_DATA_FOLDER_NAME) ?? DATA;
            }
        }

        public static string DefaultDbFilePath
        {
            get { 
                // Uses the roaming location, unlike DefaultDataDir; Path.Combine throws
                // ArgumentNullException when dbFileName is missing.
                return Path.Combine(PackagedRoamingDataPath, DbFileName); 
            }
        }

        public static string DbFileName {
            get {
                return PropertyUtils.GetProperty(DB_FILE_NAME);
            }
        }

        public static int ErrorReportLogLines
        {
            get {
                return PropertyUtils.GetIntProperty(ERROR_REPORT_LOG_LINES);
            }
        }

        public static int GetSpaceToLeaveFreeMinimalThresholdInMB
        {
            get
            {
                // The value is in megabytes, and it is 0 when the key is missing.
                return PropertyUtils.GetIntProperty(SPACE_TO_LEAVE_FREE_MINIMAL_THRESHOLD_IN_MB);
            }
        }

        public static string CFProviderDisplayName {
            get {
                return PropertyUtils.GetProperty(CF_PROVIDER_DISPLAY_NAME);
            }
        }

        public static string CFProviderID
        {
            get { return PropertyUtils.GetProperty(CF_PROVIDER_ID); }
        }

        public static string CFProviderName
        {
            get { return PropertyUtils.GetProperty(CF_PROVIDER_NAME); }
        }

        public static string CFProviderAccountName {
            get { return PropertyUtils.GetProperty(CF_PROVIDER_ACCOUNT_NAME); }
        }

        public static bool RegisterShellExtensions
        {
            get { return PropertyUtils.GetBoolValue(REGISTER_SHELL_EXTENSIONS); }
        }

        public static bool RegisterSyncProviderWithShell
        {
            get { return PropertyUtils.GetBoolValue(REGISTER_SYNC_PROVIDER_WITH_SHELL); }
        }
        
        /// <summary>
        /// Set only in the static constructor; it stays false when no developer path format is
        /// configured, when the file does not exist, or when the file has no settings.
        /// </summary>
        public static bool IsUsingDevProps { get; }

        #endregion

        #region dynamic paths

        /// <summary>
        /// Re-read on each call; e.g. a format of %LOCALAPPDATA%\{0} with appFolderName "App"
        /// yields the expanded local app data folder followed by \App.
        /// </summary>
        public static string LocalDataPath {
            get {
                return string.Format(PropertyUtils.GetPathProperty(LOCAL_DATA_PATH_FORMAT),
                                     AppFolderName);
            }
        }

        /// <summary>
        /// Holds the first computed PackagedLocalDataPath; once it is set, later setting changes no
        /// longer affect that property.
        /// </summary>
        private static string _packagedLocalDataPath;
        public static string PackagedLocalDataPath {
            get {
                if (_packagedLocalDataPath != null)
                {
                    return _packagedLocalDataPath;
                }

                // Under UWP this combines the package's LocalCacheFolder with "Local" and
                // AppFolderName, and otherwise it reuses LocalDataPath; the assignment inside the
                // return caches either result.
                return _packagedLocalDataPath = _isRunningAsUwp
                    ? Path.Combine(
                            Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path,
                            "Local",
                            AppFolderName)
                        : LocalDataPath; 
            }
        }

        public static string RoamingDataPath {
            get {
                return string.Format(PropertyUtils.GetPathProperty(ROAMING_DATA_PATH_FORMAT),
                                     AppFolderName);
            }
        }

        /// <summary>
        /// Recomputed on every call, unlike PackagedLocalDataPath; under UWP it sits in the
        /// package's RoamingFolder, and otherwise in the configured roaming path.
        /// </summary>
        public static string PackagedRoamingDataPath {
            get {
                if (!_isRunningAsUwp)
                {
                    return RoamingDataPath;
                }

                return Path.Combine(Windows.Storage.ApplicationData.Current.RoamingFolder.Path,
                                    AppFolderName);
            }
        }

        public static string CommonDataPath {
            get {
                return string.Format(PropertyUtils.GetPathProperty(COMMON_DATA_PATH_FORMAT),
                                     AppFolderName);
            }
        }

        /// <summary>
        /// Derived from LocalDataPath, not PackagedLocalDataPath, so the log location follows the
        /// configured format under UWP as well.
        /// </summary>
        public static string LogDirPath {
            get {
                return System.IO.Path.Combine(LocalDataPath, LOG_DIR_NAME);
            }
        }

        public static string LogFilePath {
            get {
                return System.IO.Path.Combine(LogDirPath, LOG_FILE_NAME);
            }
        }

        public static string LockFilePath {
            get
            {
                // A missing lockFileName makes Path.Combine throw ArgumentNullException.
                return Path.Combine(LocalDataPath, PropertyUtils.GetProperty(LOCK_FILE_NAME));
            }
        }
        #endregion

        public static string SyncFolderName {
            // A missing syncFolderName falls back to AppFolderName, so by default the sync folder
            // carries the app folder's name.
            get { return PropertyUtils.GetProperty(SYNC_FOLDER_NAME) ?? AppFolderName; }
        }

        /// <summary>
        /// Fills {0} in every path format; it is null when the key is missing, and string.Format
        /// renders a null argument as an empty string.
        /// </summary>
        public static string AppFolderName {
            get { return PropertyUtils.GetProperty(APP_FOLDER_NAME); }
        }

        public static string IntercomName {
            get { return PropertyUtils.GetProperty(INTERCOM_NAME); }
        }

        public static string HKLMRegistryPath {
            get { return PropertyUtils.GetProperty(HKLM_REGISTRY_PATH); }
        }

        public static string HKCURegistryPath {
            get { return PropertyUtils.GetProperty(HKCU_REGISTRY_PATH); }
        }

        /// <summary>
        /// Set once by the static constructor; after that only OverrideApplicationVersion changes
        /// it.
        /// </summary>
        private static string _applicationVersion;

        public static string ApplicationVersion {
            get
            {
                return _applicationVersion;
            }
        }

        private static string GetApplicationVersionFromRegistry()
        {
            // Opens the HKLM key named by hklmRegistryPath when that setting exists, and using
            // tolerates a null key. The result is null when the setting, the key or the Version
            // value is absent, or when Version is not a string, since a DWORD fails the as cast.
            using (var upgradeRegKey = HKLMRegistryPath != null ? Registry.LocalMachine.OpenSubKey(HKLMRegistryPath) : null)
            {
                return upgradeRegKey?.GetValue("Version") as string;
            }
        }

        private static string GetApplicationVersionFromPackage()
        {
            var packageVersion = Windows.ApplicationModel.Package.Current.Id.Version;
            // Formats the package identity as four dot-separated parts, e.g. 2.5.10.0.
            return $"{packageVersion.Major}.{packageVersion.Minor}.{packageVersion.Build}.{packageVersion.Revision}";
        }

        /// <summary>
        ///     This is only used/visible for testing
        /// </summary>
        public static void OverrideApplicationVersion(string version)
        {
            // Replaces the value captured at type initialization for every later
            // ApplicationVersion read.
            _applicationVersion = version;
        }

        public static int UpstreamPauseOnErrorSeconds
        {
            get
            {
                // Plain seconds, not a TimeSpan, and 0 when the key is missing.
                return PropertyUtils.GetIntProperty(UPSTREAM_SYNC_PAUSE_ON_ERROR_SECONDS);
            }
        }

        public static int MaxDocumentsPerFolderFetch
        {
            get
            {
                return PropertyUtils.GetIntProperty(MAX_DOCUMENTS_FETCHED_PER_FOLDER);
            }
        }

        public static int DocumentFetchBatchSize
        {
            get
            {
                return PropertyUtils.GetIntProperty(DOCUMENTS_FETCH_BATCH_SIZE);
            }
        }

        public static int UpdateCheckBackgroundIntervalSeconds
        {
            get
            {
                return PropertyUtils.GetIntProperty(UPDATE_CHECK_BACKGROUND_INTERVAL_SECONDS);
            }
        }

        public static string UpdateChannel {
            get {
                return PropertyUtils.GetProperty(UPDATE_CHANNEL);
            }
        }
        public static bool EnablePermissionHandling {
            get { return PropertyUtils.GetBoolValue(ENABLE_PERMISSION_HANDLING); }
        }

        public static bool EnableDeleteFolderWithChildren {
            get { return PropertyUtils.GetBoolValue(ENABLE_DELETE_FOLDER_WITH_CHILDREN); }
        }

        public static string UnownedDocumentDeletionProcessBlacklist
        {
            // Returned unparsed, as the raw setting string.
            get { return PropertyUtils.GetProperty(UNOWNED_DOCUMENT_DELETION_PROCESS_BLACKLIST); }
        }

        public static string MutexName
        {
            get
            {
                return PropertyUtils.GetProperty(MUTEX_NAME);
            }
        }

        public static TimeSpan ClipboardDelay
        {
            // Seconds, not milliseconds: e.g. 3 gives a three-second TimeSpan.
            get { return TimeSpan.FromSeconds(PropertyUtils.GetIntProperty(CLIPBOARD_DELAY_SECONDS)); }
        }

        public static bool UseSettingsCache
        {
            // Defaults to true; only an explicit, parseable "false" disables it.
            get { return PropertyUtils.GetBoolValue(USE_SETTINGS_CACHE, true); }
        }

        public static bool ReduceBlockedCFCallbackSpam
        {
            get
            {
                // Also defaults to true when the key is missing or unparsable.
                return PropertyUtils.GetBoolValue(FETCH_PLACEHOLDERS_BLOCKED_REDUCE_LOG_SPAM, true);
            }
        }
    }
}
