using TorneTor.Model.Update;
using System.Diagnostics.CodeAnalysis;

namespace TorneTor.Resource.Update;

/// <summary>
/// The flow is to check, download the bundle, verify it and then update and restart. CleanupUpdate
/// removes what is left of an update.
/// </summary>
public interface IUpdateResource
{
    /// <summary>
    /// Updation resource checks if there is work going on for updates
    /// </summary>
    bool IsCheckingForUpdates { get; }
    /// <summary>
    /// Reports whether a downloaded bundle is present locally.
    /// </summary>
    bool HasLocalBundle { get; }

    /// <summary>
    /// Starts a task casting update checks.
    /// </summary>
    void CheckForUpdatesInteractivelyInBackground(CancellationToken cToken);

    /// <summary>
    /// Checks for updates and casts a notification if a new version is available.
    ///
    /// If a new version is available, the update is downloaded to a temporary file.
    ///
    /// Notifications are use to interact with the user and are also used to
    /// start the upgrade process()/(==> UpdateFromBundleAndRestart).
    /// </summary>
    /// <returns>Whether or not client was updated automatically</returns>
    Task<ClientUpdateDialogResult> CheckForUpdatesAsync(CancellationToken cToken);

    Task<ClientUpdateDialogResult> CheckForUpdatesInteractivelyAsync(CancellationToken cToken);

    /// <summary>
    /// Returns null when no update is available.
    /// </summary>
    Task<ClientUpdate?> TryGetAvailableUpdateAsync(CancellationToken cToken);

    /// <summary>
    /// Progress is reported as a double. The bool reports whether the download succeeded.
    /// </summary>
    Task<bool> DownloadBundleAsync(UpdateLink updateLink, IProgress<double> progress, CancellationToken cToken);

    /// <summary>
    /// Updates the Client and triggers a restart
    /// </summary>
    Task UpdateFromBundleAndRestartAsync(bool showRebootNotification);

    /// <summary>
    /// Check the bundle with this before calling UpdateFromBundleAndRestartAsync.
    /// </summary>
    Task<bool> VerifyDownloadedBundleAsync(UpdateLink link, CancellationToken cToken);

    void CleanupUpdate();
}
