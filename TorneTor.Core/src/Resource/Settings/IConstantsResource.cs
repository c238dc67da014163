namespace TorneTor.Resource.Settings;

/// <summary>
/// Read-only values that cannot change at runtime through this interface.
/// </summary>
public interface IConstantsResource
{
    bool EnableDeleteFolderWithChildren { get; }
    TimeSpan FileSystemEventProcessingDelay { get; }
    bool DbUseWAL { get; }
    int DbInitRetryIntervalMillis { get; }
    /// <summary>
    /// The handle delay is a TimeSpan, while the summary counts it in multiples of
    /// AutoLockSyncInterval.
    /// </summary>
    TimeSpan AutoLockSyncInterval { get; }

    /// <summary>
    /// Amount of <code>AutoLockSyncIntervals</code> documents must be locked exclusively before handling.
    /// Used to avoid overhead, when locking a document multiple times in <code>AutoLockSyncInterval</code>.
    /// </summary>
    TimeSpan AutoLockHandleDelay { get; }
    string ApplicationVersion { get; }
    bool ExitOnCritical { get; }
    bool RegisterSyncProviderWithShell { get; }

    /// <summary>
    /// Flag necessary for Window10 AU. No idea what it does.
    /// Reference: https://docs.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_register_flags
    /// </summary>
    bool RegisterSyncRootWithSearchIndexer { get; }

    string CFProviderDisplayName { get; }
    string CFProviderName { get; }
    string CFProviderID { get; }
    string CFProviderAccountName { get; }
    bool UseSettingsCache { get; }
    string MutexName { get; }
    string IntercomName { get; }
    int UpdateCheckBackgroundIntervalSeconds { get; }

    string RoamingDataPath { get; }
    string PackagedRoamingDataPath { get; }

    string DbFileName { get; }

    bool IsRunningUwp { get; }
}
