/*
 * Refreshes one directory entry on demand. After the guard checks, it marks the app as busy with a
 * refresh and pauses user services. It then runs a non-recursive local integrity check, flushes
 * crawled local events, runs the remote integrity pass and resets the placeholder status of the
 * directory's children. A progress window, when one is shown, adds its own cancellation token to
 * the caller's. Once the status is applied, the finally block resumes services and clears it,
 * whatever happened in between.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Integrity.InitialSync;
using TorneTor.Service;
using TorneTor.Service.Activity;
using TorneTor.Service.Status;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.Integrity;

public class RefreshResource : IRefreshResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(RefreshResource));

    private readonly IDbExecutor _dbExecutor;
    private readonly ISyncCustomShellStatusService _customShellStatusService;
    private readonly IUserServices _userServices;
    private readonly IIntegrityResource _integrityResource;
    private readonly IRemoteIntegrityResource _remoteIntegrityResource;
    private readonly ILocalFileCrawlerResource _localFileCrawlerResource;
    private readonly IActivityService _activityService;
    private readonly IConnectivityTracker _connectivityTracker;

    public RefreshResource(IUserServices userServices, IIntegrityResource integrityResource, IRemoteIntegrityResource remoteIntegrityResource, ILocalFileCrawlerResource localFileCrawlerResource, IDbExecutor dbExecutor, ISyncCustomShellStatusService customShellStatusService, IActivityService activityService, IConnectivityTracker connectivityTracker)
    {
        _userServices = userServices;
        _integrityResource = integrityResource;
        _remoteIntegrityResource = remoteIntegrityResource;
        _localFileCrawlerResource = localFileCrawlerResource;
        _dbExecutor = dbExecutor;
        _customShellStatusService = customShellStatusService;
        _activityService = activityService;
        _connectivityTracker = connectivityTracker;
    }

    /// <summary>
    /// Only argument errors reach the caller. The three guard failures log a warning and return
    /// before any status is applied, and errors during the refresh are logged, not rethrown.
    /// </summary>
    public async Task RefreshAsync(RegistryEntry entry, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(entry);

        if (!entry.FileType.IsDirectoryRepresentation())
        {
            throw new ArgumentException("Refresh may only be performed on directories");
        }

        if (!_connectivityTracker.IsConnectedToBackend)
        {
            _logger.Warn($"Cannot refresh entry '{Obfuscator.Path(entry.FilePath)}'. No connection to backend.");
            return;
        }

        if (!entry.HasBackendConnection)
        {
            _logger.Warn($"Cannot refresh entry '{Obfuscator.Path(entry.FilePath)}'. Entry is not tracked.");
            return;
        }

        if (_activityService.HasActiveOperation)
        {
            _logger.Warn($"Cannot refresh entry '{Obfuscator.Path(entry.FilePath)}'. Another operation is currently in progress.");
            return;
        }

        // Set before the try so the finally block clears it; the guards above return earlier, so
        // they never clear a status owned by another operation.
        _activityService.ApplyOperationalStatus(ActivityStatus.REFRESH);
        try
        {
            // Prepare progress window
            using var progBeacon = Notifications.ShowProgressWindow?.Invoke("Refreshing...", $"Refreshing directory \"{entry.DisplayName}\"...", 0.0, 100.0);
            // With no window handler registered, progBeacon is null and these calls are skipped.
            progBeacon?.Indeterminate(null, true);

            // Either the caller's token or the window's token cancels every step below; without a
            // window the second token is CancellationToken.None.
            using var cTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, progBeacon?.Token ?? CancellationToken.None);
            // Run preparations required for the integrity check
            if (!await PrepareRefreshAsync(cTokenSource.Token))
            {
                // The failure or cancellation is already logged; the finally block still runs
                // ConcludeRefresh and clears the status.
                return;
            }

            var fullDirectoryPath = DataPathUtils.GetFullPath(entry);

            // These steps run in order and only on direct children. The remote pass skips entities
            // whose path still has pending CHANGED or ATTRIBUTE_CHANGED events, and here it runs
            // after the local check and the flush.
            await _integrityResource.EnsureDirectoryIntegrityAsync(fullDirectoryPath, recursive: false, cTokenSource.Token);
            await _localFileCrawlerResource.FlushCrawledEventsAsync(fullDirectoryPath, recursive: false, cTokenSource.Token);
            await _remoteIntegrityResource.EnsureIntegrityAsync(entry, cTokenSource.Token);

            await RefreshPlaceholderStatusAsync(entry, cTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // The progress window is disposed when the try block is left, before this handler
            // runs.
            _logger.Warn($"Refresh of {entry.LogName} was cancelled by the user.");
        }
        catch (Exception ex)
        {
            _logger.Error($"Error while refreshing entry {entry.LogName}: {ex.Message}", ex);
        }
        finally
        {
            ConcludeRefresh();
            _activityService.ClearOperationalStatus();
        }
    }

    /// <summary>
    /// Passes IS_PLACEHOLDER and NONE to the registry status update for all children of the entry
    /// in one call by parent id. It then asks the shell status service to redraw the entry and each
    /// direct child.
    /// </summary>
    private async Task RefreshPlaceholderStatusAsync(RegistryEntry entry, CancellationToken cToken)
    {
        await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                (p, token) => p.UpdateStatusByParentIdAsync(entry.Id, RegistryStatus.IS_PLACEHOLDER, RegistryStatus.NONE, token),
                cToken);
        _customShellStatusService.UpdateSyncStatusById(entry.Id, nameof(RefreshPlaceholderStatusAsync));

        await _customShellStatusService.UpdateSyncStatusForAllDirectChildrenOfAsync(entry, cToken, nameof(RefreshPlaceholderStatusAsync));
    }

    /// <summary>
    /// Returns true only when PauseAllAsync completes. Cancellation is logged at info level, and
    /// any other failure is logged and shown in a warning dialog; both return false.
    /// </summary>
    private async Task<bool> PrepareRefreshAsync(CancellationToken cToken)
    {
        try
        {
            await _userServices.PauseAllAsync(cToken);

            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.Info("Refresh preparations have been canceled.");
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to prepare system for refresh", ex);
            Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.WARNING, Messages.RefreshNotificationPreparationsFailedTitle, Messages.RefreshNotificationPreparationsFailedMessage, false, null, false);
        }

        return false;
    }

    /// <summary>
    /// Runs from RefreshAsync's finally even when pausing failed; a resume failure is logged and
    /// swallowed so ClearOperationalStatus still runs.
    /// </summary>
    private void ConcludeRefresh()
    {
        try
        {
            _userServices.ResumeAll();
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to resume system services after refresh", ex);
        }
    }
}
