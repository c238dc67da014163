/*
 * Presents the values of the Constants class through the IConstantsResource interface, so callers
 * can depend on the interface rather than on the static class.
 */
using System;
using Constants = TorneTor.Config.Constants;

namespace TorneTor.Resource.Settings;

/// <summary>
/// Nothing is cached here; each getter forwards to the matching Constants member.
/// </summary>
public class ConstantsResource : IConstantsResource
{
    public bool EnableDeleteFolderWithChildren => Constants.EnableDeleteFolderWithChildren;
    public TimeSpan FileSystemEventProcessingDelay => Constants.FileSystemEventProcessingDelay;
    public bool DbUseWAL => Constants.DbUseWAL;
    /// <summary>
    /// A whole number of milliseconds as an int, unlike the TimeSpan delays beside it.
    /// </summary>
    public int DbInitRetryIntervalMillis => Constants.DbInitRetryIntervalMillis;
    public TimeSpan AutoLockSyncInterval => Constants.AutoLockSyncInterval;
    public TimeSpan AutoLockHandleDelay => Constants.AutoLockHandleDelay;
    public string ApplicationVersion => Constants.ApplicationVersion;
    public bool ExitOnCritical => Constants.ExitOnCritical;
    public bool RegisterSyncProviderWithShell => Constants.RegisterSyncProviderWithShell;
    public bool RegisterSyncRootWithSearchIndexer => Constants.RegisterSyncRootWithSearchIndexer;
    public string CFProviderDisplayName => Constants.CFProviderDisplayName;
    public string CFProviderName => Constants.CFProviderName;
    public string CFProviderID => Constants.CFProviderID;
    public string CFProviderAccountName => Constants.CFProviderAccountName;
    public bool UseSettingsCache => Constants.UseSettingsCache;
    public string MutexName => Constants.MutexName;
    public string IntercomName => Constants.IntercomName;
    public int UpdateCheckBackgroundIntervalSeconds => Constants.UpdateCheckBackgroundIntervalSeconds;
    /// <summary>
    /// There are two separate data paths, and IsRunningUwp is exposed beside them, but this class
    /// does not choose between them.
    /// </summary>
    public string RoamingDataPath => Constants.RoamingDataPath;
    public string PackagedRoamingDataPath => Constants.PackagedRoamingDataPath;
    public string DbFileName => Constants.DbFileName;
    public bool IsRunningUwp => Constants.IsRunningUwp;
}
