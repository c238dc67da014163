using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Timeline;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Users;
using log4net;

namespace TorneTor.Service.Activity
{
    /// <summary>
    /// Polls every three seconds and reduces the client state to one ActivityStatus. The priority
    /// is: no logged-in user, then the operational override, then offline, then registry,
    /// file-system events and timeline. Listeners hear only about changes.
    /// </summary>
    public class ActivityService :
        PollingBackgroundService,
        IActivityService
    {
        // BackgroundWorker period time around three seconds.
        private const int ACTIVITY_SERVICE_UPDATE_INTERVAL_SECONDS = 3;

        private readonly IConnectivityTracker _connectivityTracker;
        private readonly IDbExecutor _dbExecutor;
        private readonly IUserResource _userResource;
        private readonly ISettingsResource _settingsResource;
        private readonly IToastSender _toastSender;

        private readonly ILog _logger = LogManager.GetLogger(typeof(ActivityService));

        // Either it is an operational status, or this is empty.
        private ActivityStatus? _operationalStatus;
        /// <summary>
        /// Guards setting the override and the read-and-clear in ClearOperationalStatus, so only
        /// one caller sees wasSet as true.
        /// </summary>
        private readonly System.Threading.Lock _opStatusLock = new();

        /// <summary>
        /// Statuses missing from this map fall back to the generic error text in
        /// ActiveOperationErrorMessage.
        /// </summary>
        private readonly Dictionary<ActivityStatus, string> _activeOperationErrorMessages = new()
            {
                { ActivityStatus.LOGGING_IN, Messages.ErrorLoggingInOperationText },
                { ActivityStatus.LOGGING_OUT, Messages.ErrorLoggingOutOperationText },
                { ActivityStatus.REFRESH, Messages.ErrorRefreshOperationText },
                { ActivityStatus.INITIAL_SYNC, Messages.ErrorInitialSyncOperationText },
                { ActivityStatus.REGISTERING_SYNC_ROOT, Messages.ErrorConnectingSyncRootText }
            };

        public event Action<ActivityStatus> OnActivityStatusChanged;

        /// <summary>
        /// Holds the enum's default value until the first status is published.
        /// </summary>
        public ActivityStatus ActivityStatus { get; private set; }
        public bool HasActiveOperation => _operationalStatus.HasValue;
        public string ActiveOperationErrorMessage
        {
            get
            {
                // The generic text is returned both when no operation is active and when the
                // active status has no entry in the map.
                if (HasActiveOperation
                    && _activeOperationErrorMessages.TryGetValue(_operationalStatus.Value, out string message))
                {
                    return message;
                }

                return Messages.ErrorGenericOperationText;
            }
        }

        public ActivityService(
            IUncaughtExceptionResource uncaughtExceptionResource,
            IConnectivityTracker connectivityTracker,
            ISettingsResource settingsResource,
            IDbExecutor dbExecutor,
            IUserResource userResource,
            IToastSender toastSender)
        : base(uncaughtExceptionResource, TimeSpan.FromSeconds(ACTIVITY_SERVICE_UPDATE_INTERVAL_SECONDS))
        {
            _connectivityTracker = connectivityTracker;
            _dbExecutor = dbExecutor;
            _userResource = userResource;
            _settingsResource = settingsResource;
            _toastSender = toastSender;
        }

        public override Task InitializeAsync(CancellationToken cToken)
        {
            // Removing before adding keeps a single subscription if InitializeAsync runs more than
            // once.
            _connectivityTracker.OnConnectivityChanged -= OnConnectivityChangedAsync;
            _connectivityTracker.OnConnectivityChanged += OnConnectivityChangedAsync;

            return Task.CompletedTask;
        }

        /// <summary>
        /// This is useful for setting a status override, while the client is for example logging in. Setting this will
        /// override all possible statues of the client.
        /// Nested status overrides are forbidden, meaning only one override can be set at the time. So the status has
        /// to be cleared before setting a new override.
        /// </summary>
        /// <param name="status"></param>
        /// <exception cref="InvalidOperationException">
        /// Thrown when a nested status override is attempted.
        /// Only one status override can exist at a time.
        /// </exception>
        public void ApplyOperationalStatus(ActivityStatus status)
        {
            // Throws even when the same status is applied twice, so every apply must be paired
            // with a clear.
            if (HasActiveOperation)
            {
                throw new InvalidOperationException(
                    $"Only one status override can be set at a time. " +
                    $"Call {nameof(ClearOperationalStatus)} before overriding the status.");
            }

            lock (_opStatusLock)
            {
                _operationalStatus = status;
            }

            // Publishes the override at once instead of waiting up to three seconds for the next
            // poll.
            CheckSpecialStatusOverride();
        }

        /// <summary>
        /// Reset additional overrides. Usually called when the operation the override is done for
        /// is finished.
        /// </summary>
        public void ClearOperationalStatus()
        {
            bool wasSet;
            lock (_opStatusLock)
            {
                wasSet = _operationalStatus.HasValue;
                _operationalStatus = null;
            }

            // A clear with no override set returns here, without removing the toast or requesting
            // a poll.
            if (!wasSet)
            {
                return;
            }

            // Remove potential warning that was shown during the initial sync
            _toastSender.Clear("initial_sync_warning", "WARNING");

            // Forces a poll so the status behind the override shows without waiting for the
            // interval.
            RequestRun();
        }

        /// <summary>
        /// A failed refresh is only logged as a warning. The published status stays as it was, and
        /// the default context is still returned.
        /// </summary>
        protected override async Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken)
        {
            try
            {
                await RefreshActivityStatusAsync(cToken);
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to refresh activity status", e);
            }

            return BackgroundServiceContext.Default;
        }

        protected override void Dispose(bool disposing)
        {
            _connectivityTracker.OnConnectivityChanged -= OnConnectivityChangedAsync;
        }

        private async Task RefreshActivityStatusAsync(CancellationToken cToken)
        {
            // The no-user check comes before the override. So while LOGGING_IN is set and no user
            // is active yet, a poll reports NOT_LOGGED_IN.
            if (!await _userResource.HasActiveUserAsync(cToken))
            {
                HandleNoLoggedInUserActivity();
                return;
            }

            // Operational status overrides all other states.
            // This behavior might not be desired anymore in the future, so moving this to the back or removing
            // the overrides might be required.
            if (CheckSpecialStatusOverride())
            {
                return;
            }

            // Offline is checked after the override, so an override stays visible without a
            // backend connection.
            if (!_connectivityTracker.IsConnectedToBackend)
            {
                HandleOfflineActivity();
                return;
            }

            // Online checks
            await CheckForOnlineActivityAsync(cToken);
        }

        /// <summary>
        /// Returns true only when an override is set, after publishing it.
        /// </summary>
        private bool CheckSpecialStatusOverride()
        {
            if (!_operationalStatus.HasValue)
            {
                return false;
            }

            InvokeActivityChangeIfNecessary(_operationalStatus.Value);
            return true;
        }

        private void HandleNoLoggedInUserActivity()
        {
            InvokeActivityChangeIfNecessary(ActivityStatus.NOT_LOGGED_IN);
        }

        private void HandleOfflineActivity()
        {
            InvokeActivityChangeIfNecessary(ActivityStatus.OFFLINE);
        }

        private async Task CheckForOnlineActivityAsync(CancellationToken cToken)
        {
            ActivityStatus activityStatus = await CheckForActivityAsync(cToken);
            InvokeActivityChangeIfNecessary(activityStatus);
        }

        /// <summary>
        /// Online checks. Need dependency to backend or are just quite heavy checks that we do not want
        /// to run when offline.
        /// 
        /// These checks are quite compute heavy and should be considered when changing.
        /// </summary>
        /// <param name="cToken"></param>
        /// <returns></returns>
        private async Task<ActivityStatus> CheckForActivityAsync(CancellationToken cToken)
        {
            // Errors in the registry (for conflicts and unhandled exceptions).
            ActivityStatus status = await CheckRegistryForActivityAsync(cToken);

            // Each stage returns early on any result other than IDLE. Reordering the stages
            // changes which source decides the status.
            if (status != ActivityStatus.IDLE)
            {
                return status;
            }

            // Check the file system for ongoing client tasks that is not recorded in the registry.
            status = await CheckFileSystemForActivityAsync(cToken);

            if (status != ActivityStatus.IDLE)
            {
                return status;
            }

            // Check the timeline for ongoing tasks that are happening in the cloud.
            status = await CheckTimelineForActivityAsync(cToken);

            return status;
        }

        /// <summary>
        /// The event fires before ActivityStatus is updated, so handlers reading the property still
        /// see the previous value.
        /// </summary>
        private void InvokeActivityChangeIfNecessary(ActivityStatus newStatus)
        {
            if (newStatus != ActivityStatus)
            {
                OnActivityStatusChanged?.Invoke(newStatus);
            }

            ActivityStatus = newStatus;
        }

        /// <summary>
        /// This path skips the user and override checks. A connectivity change can replace an
        /// override status until the next poll restores it.
        /// </summary>
        private Task OnConnectivityChangedAsync(bool isConnected, CancellationToken cToken)
        {
            if (isConnected)
            {
                return CheckForOnlineActivityAsync(cToken);
            }

            HandleOfflineActivity();
            return Task.CompletedTask;
        }

        private async Task<ActivityStatus> CheckRegistryForActivityAsync(CancellationToken cToken)
        {
            // Check errors
            if (await _dbExecutor.InvokeAsync((IRegistryPersistence rP, CancellationToken token)
                                              => rP.HasAnyErrorStatesChangeAsync(token), cToken))
            {
                return ActivityStatus.ERROR;
            }

            // Check warnings
            if (await _dbExecutor.InvokeAsync((IRegistryPersistence rP, CancellationToken token)
                                              => rP.HasAnyWarningStatesChangeAsync(token), cToken))
            {
                return ActivityStatus.WARNING;
            }

            RegistryChangeType registryChanges
                = await _dbExecutor.InvokeAsync((IRegistryPersistence rP, CancellationToken token)
                                                       => rP.GetCombinedChanges(token), cToken);

            // Check conflicts
            if (!_settingsResource.AutoUploadChanges
                && registryChanges == RegistryChangeType.CHANGED)
            {
                return ActivityStatus.IDLE;
            }

            if (registryChanges != RegistryChangeType.NONE)
            {
                return ActivityStatus.SYNCING;
            }

            return ActivityStatus.IDLE;
        }

        private async Task<ActivityStatus> CheckFileSystemForActivityAsync(CancellationToken cToken)
        {
            // Any queued file-system event means SYNCING, and an empty queue yields IDLE.
            if (await _dbExecutor.InvokeAsync(async (IFileSystemEventPersistence fsP, CancellationToken token)
                                              => await fsP.CountAsync(token) > 0,
                                               cToken))
            {
                return ActivityStatus.SYNCING;
            }

            return ActivityStatus.IDLE;
        }

        private async Task<ActivityStatus> CheckTimelineForActivityAsync(CancellationToken cToken)
        {
            if (await _dbExecutor.InvokeAsync(async (ITimelinePersistence tP, CancellationToken token)
                                              => await tP.CountAsync(token) > 0,
                                              cToken))
            {
                return ActivityStatus.SYNCING;
            }

            return ActivityStatus.IDLE;
        }
    }
}
