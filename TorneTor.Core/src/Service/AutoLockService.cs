/*
 * Polls open placeholder file handles on a fixed interval, locks the matching backend documents
 * for the user, and unlocks documents this client holds once no handle remains open for them. Each
 * cycle in DoWorkAsync prunes caches for long-closed handles, then runs the lock pass, then the
 * unlock pass, then drops warning markers for files no longer open. Documents locked by someone
 * else are not locked; a warning naming the locking user is shown once while the file stays open.
 * Two in-memory path sets, paused paths and warned paths, persist across cycles and are emptied as
 * handles close. On stop, every owned lock is released directly through the document client.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization.Features.AutoLock;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.User;
using TorneTor.Resource.Documents;
using TorneTor.Resource.Settings;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Utils;
using TorneTor.Service.Status;

using log4net;

namespace TorneTor.Service
{
    public class AutoLockService : PollingBackgroundService, IAutoLockService
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(AutoLockService));

        private readonly IOpenPlaceholderHandlesResource _openPlaceholderHandlesResource;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IConstantsResource _constantsResource;
        private readonly ILockResource _lockResource;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IUserRestClient _userRestClient;
        private readonly ISettingsResource _settingsResource;
        private readonly IDocumentStatusResource _documentStatus;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;

        /// <summary>
        /// Paths for which the locked-by-other warning has already been handled; a path stays here
        /// until the file has no handle, so closing and reopening the file can show the warning
        /// again.
        /// </summary>
        private readonly HashSet<string> _displayedLockWarningPaths = new HashSet<string>();

        /// <summary>
        /// Paths the lock pass skips, filled after a failed lock or through PauseAutoLockOnPath,
        /// and emptied only when the path's handle has been closed for at least
        /// AutoLockHandleDelay.
        /// </summary>
        private readonly HashSet<string> _pauseAutoLockPaths = new HashSet<string>();

        /// <summary>
        /// True only when warnings are hidden and locking is off by either toggle. If warnings are
        /// still wanted, the lock pass still runs so it can show them even with locking off.
        /// </summary>
        private bool IsServiceFullyDisabledViaSettings => _settingsResource.DontShowLockedDocumentsWarning
            && (!_settingsResource.EnableAutoLocks || !_settingsResource.IsAutoLockFeatureEnabled);

        /// <summary>
        /// The polling interval handed to the base class is AutoLockSyncInterval.
        /// </summary>
        public AutoLockService(
            IUncaughtExceptionResource uncaughtExceptionResource,
            IOpenPlaceholderHandlesResource openPlaceholderHandlesResource,
            IRegistryPersistence registryPersistence,
            IConstantsResource constantsResource,
            ILockResource lockResource,
            IDocumentRestClient documentRestClient,
            IUserRestClient userRestClient,
            ISettingsResource settingsResource,
            IDocumentStatusResource documentStatus,
            ISyncCustomShellStatusService syncCustomShellStatusService
        ) : base(uncaughtExceptionResource, constantsResource.AutoLockSyncInterval)
        {
            _openPlaceholderHandlesResource = openPlaceholderHandlesResource;
            _registryPersistence = registryPersistence;
            _constantsResource = constantsResource;
            _lockResource = lockResource;
            _documentRestClient = documentRestClient;
            _userRestClient = userRestClient;
            _settingsResource = settingsResource;
            _documentStatus = documentStatus;
            _syncCustomShellStatusService = syncCustomShellStatusService;
        }

        protected override async Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken)
        {
            // Pruning reads the closed handles before ClearHandlesClosedForAtLeast is called with
            // the same delay, so both path sets are updated while those handles are still listed.
            RemoveClosedHandlesFromCaches();
            _openPlaceholderHandlesResource.ClearHandlesClosedForAtLeast(_constantsResource.AutoLockHandleDelay);

            // Locking runs before unlocking, and the unlock pass skips any entry that still has a
            // handle, so a document locked this cycle for an open file is not released in the same
            // cycle.
            await TryAutoLockOpenFilesAsync(cToken);
            await TryAutoUnlockOpenFilesAsync(cToken);

            ClearExpiredLockWarnings();

            return BackgroundServiceContext.Default;
        }

        public void PauseAutoLockOnPath(string path)
        {
            // The stored key is the lowercased internal relative form of the path.
            var internalPath = DataPathUtils.EnsureIsInternalRelativePath(path.ToLower());
            _pauseAutoLockPaths.Add(internalPath);
        }

        private async Task TryAutoLockOpenFilesAsync(CancellationToken cToken)
        {
            // Skip if user disabled all auto-lock features
            if (IsServiceFullyDisabledViaSettings)
            {
                return;
            }

            // Only handles open for at least AutoLockHandleDelay are considered, so a file opened
            // and closed within that delay is never locked.
            var openHandles = _openPlaceholderHandlesResource.GetHandlesOpenForAtLeast(_constantsResource.AutoLockHandleDelay);
            if (openHandles.Length == 0)
            {
                return;
            }

            foreach (var handle in openHandles)
            {
                // Skip paths on which auto-locking is paused
                if (_pauseAutoLockPaths.Contains(handle.FilePath))
                {
                    continue;
                }

                var entry = await _registryPersistence.LoadByFilePathAsync(handle.FilePath, cToken);

                // Skip if entry is unknown
                if (entry == null)
                {
                    _logger.Debug($"Not auto-locking open handle @ '{Obfuscator.Path(handle.FilePath)}'. No entry exists for the path.");
                    continue;
                }

                // Already locked by this client, so no lock call and no warning.
                if (entry.IsStatusLockedOwned)
                {
                    continue;
                }

                // Do not auto lock already externally locked entries
                if (entry.IsStatusLockedByOther)
                {
                    // The warning is shown whatever the lock toggles say; such entries are never
                    // locked.
                    await DisplayLockedWarningAsync(entry, cToken);
                    continue;
                }

                // Skip auto-locking overall toggle is disabled (warnings only flow)
                if (_settingsResource.IsAutoLockFeatureEnabled && _settingsResource.EnableAutoLocks)
                {
                    _logger.Debug($"Auto-Locking entry: {entry.LogName}");

                    var result = await _lockResource.LockAutoAsync(entry, cToken);
                    // A connection failure ends the whole pass, leaving the remaining handles for
                    // the next poll instead of trying each against an unreachable backend.
                    if (result == LockResult.FAILED_CONNECTION)
                    {
                        return;
                    }

                    // Any other non-OK result pauses the path, so the lock is not retried every
                    // cycle until the handle has been closed for the delay.
                    if (result != LockResult.OK)
                    {
                        PauseAutoLockOnPath(handle.FilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Runs whenever the feature is enabled, even with EnableAutoLocks off, so documents this
        /// client still holds get released once their files close.
        /// </summary>
        private async Task TryAutoUnlockOpenFilesAsync(CancellationToken cToken)
        {
            // If auto-unlock is disabled, just return
            if (!_settingsResource.IsAutoLockFeatureEnabled)
            {
                return;
            }

            var entries = await _registryPersistence.LoadByStatusAsync(RegistryStatus.LockedOwner, cToken);

            // Check if open and skip
            foreach (var entry in entries)
            {
                // Any open handle, however recent, keeps the lock in place.
                if (_openPlaceholderHandlesResource.HasHandleForFile(entry.FilePath))
                {
                    continue;
                }

                _logger.Debug($"Auto-Unlocking entry: {entry.LogName}");

                var result = await _lockResource.UnlockAsync(entry, cToken);
                // As in the lock pass, a connection failure stops the loop until the next cycle.
                if (result == UnlockResult.FAILED_CONNECTION)
                {
                    return;
                }
            }
        }

        private async Task DisplayLockedWarningAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Display warning if it's the first time this session
            if (!_displayedLockWarningPaths.Add(entry.FilePath))
            {
                return;
            }

            // Overall disable via settings toggle
            if (_settingsResource.DontShowLockedDocumentsWarning)
            {
                return;
            }

            // Only null falls back to the generic text; an empty string from a user without usable
            // names is placed into the message as is.
            var userNameplate = await TryGetLockingUserNameplateAsync(entry, cToken);
            Notifications.ShowNotificationDialog?.Invoke(
                NotificationSeverity.WARNING,
                AutoLockMessages.LockedByOtherUserTitle,
                string.Format(
                    AutoLockMessages.LockedByOtherUserMessage,
                    Path.GetFileName(entry.DisplayName),
                    userNameplate ?? AutoLockMessages.LockedByOtherUserGeneric
                ),
                true,
                AutoLockMessages.LockedByOtherUserStateChangeLabel,
                true
            );
        }

        /// <summary>
        /// Returns null when no user data comes back or any call throws, and an empty string when
        /// the user data has no usable first or last name.
        /// </summary>
        private async Task<string?> TryGetLockingUserNameplateAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                var metadata = await _documentRestClient.GetDocumentMetadataAsync<DocumentLockMetadata>(
                    entry.UserId,
                    entry.BackendId,
                    cToken
                );

                // The locking user is taken from the LockedBy field of the document's lock
                // metadata.
                var userData = await _userRestClient.GetUserDataAsync(entry.UserId, metadata.LockedBy, cToken);

                if (userData == null)
                {
                    return null;
                }

                return GetUserNameFromData(userData) ?? "";
            }
            catch (System.Exception ex)
            {
                _logger.Warn($"Failed to get locking user nameplate ({ex.GetType().Name}): {ex.Message}");
                return null;
            }
        }

        private string? GetUserNameFromData(BaseUserData userData)
        {
            // Blank or whitespace-only names count as missing; for example " Jo " and "  " give
            // "Jo", while "Jo" and "Lee" give "Jo Lee".
            var firstName = string.IsNullOrWhiteSpace(userData.FirstName) ? null : userData.FirstName.Trim();
            var lastName = string.IsNullOrWhiteSpace(userData.LastName) ? null : userData.LastName.Trim();

            if (firstName == null && lastName == null)
            {
                return null;
            }

            if (firstName != null && lastName != null)
            {
                return firstName + " " + lastName;
            }

            return firstName ?? lastName;
        }

        private void ClearExpiredLockWarnings()
        {
            // Iterates over a snapshot because removing from a HashSet while enumerating it
            // throws.
            foreach (var path in _displayedLockWarningPaths.ToArray())
            {
                if (!_openPlaceholderHandlesResource.HasHandleForFile(path))
                {
                    _displayedLockWarningPaths.Remove(path);
                }
            }
        }

        /// <summary>
        /// Forgets paused and warned state for each handle closed for at least the delay, so a
        /// reopened file is tried and warned about afresh.
        /// </summary>
        private void RemoveClosedHandlesFromCaches()
        {
            foreach (var closedHandle in _openPlaceholderHandlesResource.GetHandlesClosedForAtLeast(_constantsResource.AutoLockHandleDelay))
            {
                _pauseAutoLockPaths.Remove(closedHandle.FilePath);
                _displayedLockWarningPaths.Remove(closedHandle.FilePath);
            }
        }

        protected override async Task DoStopAsync(CancellationToken cToken)
        {
            await base.DoStopAsync(cToken);
            // Owned locks are released only after the base stop has completed.
            await TryUnlockAllAutoLocksAsync(cToken);
        }

        /// <summary>
        /// Unlike the polling unlock, this ignores open handles and calls RemoveLockAsync directly,
        /// then marks the entry unlocked and refreshes its shell status. A failure on one entry is
        /// logged and the loop continues with the rest.
        /// </summary>
        private async Task TryUnlockAllAutoLocksAsync(CancellationToken cToken)
        {
            // If auto-unlock is disabled, just return
            if (!_settingsResource.IsAutoLockFeatureEnabled)
            {
                return;
            }

            // Get all entries that have been locked by us
            var entries = await _registryPersistence.LoadByStatusAsync(RegistryStatus.LockedOwner, cToken);
            foreach (var entry in entries)
            {
                try
                {
                    _logger.Debug($"Auto-Unlocking entry: {entry.LogName}");
                    await _documentRestClient.RemoveLockAsync(entry.UserId, entry.BackendId, cToken);
                    await _documentStatus.SetDocumentStatusUnlockedAsync(entry, cToken);
                    _syncCustomShellStatusService.UpdateSyncStatusById(entry.Id, nameof(TryUnlockAllAutoLocksAsync));
                }
                catch (System.Exception ex)
                {
                    // Failures are logged at Debug level only and do not reach the caller.
                    _logger.Debug($"Failed to auto unlock entry {entry.LogName}", ex);
                }
            }
        }
    }
}
