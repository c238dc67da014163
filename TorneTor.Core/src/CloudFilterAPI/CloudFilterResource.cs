using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFileSystem;
using TorneTor.Config;
using TorneTor.FileSystem.Local;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Resource;
using TorneTor.Resource.Settings;
using TorneTor.Resources;
using TorneTor.Resources.Common.Config;
using TorneTor.Service.Activity;
using TorneTor.Shell;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using log4net;
using Vanara.PInvoke;
using static TorneTor.Localization.Features.Resource.CloudFilterResourceMessages;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI;

/// <summary>
/// Provides a base implementation of <see cref="ICloudFilterResource"/> using CldApi.
/// </summary>
public class CloudFilterResource : ICloudFilterResource
{
    /// <summary>
    /// The SyncRoot directory management resource.
    /// </summary>
    private readonly ITorneTorCloudFileSystem _fileSystem;

    /// <summary>
    /// The provider for file callbacks and placeholder states.
    /// </summary>
    private readonly ITorneTorSyncProvider _syncProvider;

    /// <summary>
    /// The file system watcher.
    /// </summary>
    private readonly ILocalFileSystemWatcher _watcher;
    private readonly IDesktopIniResource _desktopIniResource;
    private readonly IDistributorInfoResource _distributorInfoResource;
    private readonly IActivityService _activityService;
    private readonly IConstantsResource _constantsResource;
    private readonly IEnvironmentResource _environmentResource;
    private readonly ILog _logger = LogManager.GetLogger(typeof(CloudFilterResource));

    /// <summary>
    /// Gets if cloud files api will forcibly re-register its sync root, even if shell extensions are unchanged.
    /// </summary>
    public bool ForceReRegisterSyncRoot { get; set; }

    /// <inheritdoc />
    public string CurrentSyncRootId =>
        TorneTorCloudFileSystem.GetSyncRootId(_constantsResource.CFProviderName, AppEnvironmentUtils.CurrentUserSID, _constantsResource.CFProviderAccountName);

    /// <summary>
    /// Initializes a new instance of the <see cref="CloudFilterResource"/> class.
    /// </summary>
    public CloudFilterResource(
        ITorneTorCloudFileSystem cloudFileSystem,
        ITorneTorSyncProvider syncProvider,
        ILocalFileSystemWatcher fsWatcher,
        IDesktopIniResource desktopIniResource,
        IDistributorInfoResource distributorInfoResource,
        IActivityService activityService,
        IConstantsResource constantsResource,
        IEnvironmentResource environmentResource
    )
    {
        _fileSystem = cloudFileSystem;
        _syncProvider = syncProvider;
        _watcher = fsWatcher;
        _desktopIniResource = desktopIniResource;
        _distributorInfoResource = distributorInfoResource;
        _activityService = activityService;
        _constantsResource = constantsResource;
        _environmentResource = environmentResource;
    }

    /// <inheritdoc/>
    public async Task InitAsync(CancellationToken cToken)
    {
        string syncDir = DataPathUtils.SyncBaseDir;

        // When registration fails, is cancelled or ends in exit, the watcher, provider,
        // desktop.ini and status forwarding are all skipped.
        if (!await InitializeSyncRootAsync(syncDir, cToken))
        {
            return;
        }

        // The watcher and provider start only after the sync root exists, since both are given the
        // registered directory.
        _watcher.Start(syncDir);
        _syncProvider.Init(syncDir);

        // Creating this desktop.ini is currently necessary because some of the Windows Shell extensions fail with their
        // created files when no desktop.ini is provided
        // This is the case for General File Properties, Sync Status Column, maybe others...
        await _desktopIniResource.CreateDesktopIniInSyncRootAsync(CancellationToken.None);

        // The handler is attached last, so the REGISTERING_SYNC_ROOT status applied during
        // registration is not forwarded by this call. Each call attaches it again, so a second
        // InitAsync would forward every status twice.
        _activityService.OnActivityStatusChanged += OnActivityStatusChanged;
    }

    /// <remarks>
    /// <para> Requests access to the Windows Virtual File System and initializes the syncroot for the sync directory.
    /// If access is not granted, the method will loop until access is granted by Windows explicitely.
    /// </para>
    /// </remarks>
    /// <returns>True if the syncroot was sucessfully initialized. Otherwise false.</returns>
    private async Task<bool> InitializeSyncRootAsync(string syncDir, CancellationToken cToken)
    {
        // This status is always cleared in the finally block, including on cancellation, an
        // exception or the exit path.
        _activityService.ApplyOperationalStatus(ActivityStatus.REGISTERING_SYNC_ROOT);
        try
        {
            if (!await TryInitializeSyncProviderAsync(syncDir, cToken))
            {
                return false;
            }
            // Cancellation that arrives after a successful registration throws here instead of
            // returning true, so the shell extension is not registered.
            cToken.ThrowIfCancellationRequested();
        }
        finally
        {
            _activityService.ClearOperationalStatus();
        }

        // Register shell extensions
        if (Constants.RegisterShellExtensions)
        {
            // This runs only after the provider registered successfully.
            AppEnvironmentUtils.RegisterSyncRootExtension(CurrentSyncRootId, "CopyHook", new Guid("CD61671B-B4B4-40F3-892E-29AB1387171F"));
        }

        return true;
    }

    /// <summary>
    /// Loops until registration succeeds or the user quits. It returns false when the token is
    /// cancelled or the client exits. Exceptions other than the two caught types propagate to the
    /// caller.
    /// </summary>
    private async Task<bool> TryInitializeSyncProviderAsync(string syncDir, CancellationToken cToken)
    {
        while (!cToken.IsCancellationRequested)
        {
            try
            {
                var policyFlags = new CloudProviderPolicyFlags(
                    HardlinkPolicy: CF_HARDLINK_POLICY.CF_HARDLINK_POLICY_NONE,
                    HydrationPolicyPrimary: CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_FULL,
                    HydrationPolicyModifier: CF_HYDRATION_POLICY_MODIFIER.CF_HYDRATION_POLICY_AUTO_DEHYDRATION_ALLOWED,
                    InSyncPolicy: CF_INSYNC_POLICY.CF_INSYNC_POLICY_PRESERVE_INSYNC_FOR_SYNC_ENGINE,
                    PopulationPolicy: CF_POPULATION_POLICY_PRIMARY.CF_POPULATION_POLICY_FULL);

                // An empty ApplicationVersion falls back to 1.0. A non-empty string that cannot be
                // parsed throws from the Version constructor, and that exception is not caught
                // here. CF_REGISTER_FLAG_UPDATE lets a repeated registration update an existing
                // sync root.
                await _fileSystem.InitProviderAsync(
                    new CloudProviderSettings(
                        syncDir,
                        _constantsResource.CFProviderDisplayName,
                        IconUtil.GetIconResourcePath(IconResourceIndex.APP),
                        new Guid(_constantsResource.CFProviderID),
                        _constantsResource.CFProviderName,
                        string.IsNullOrEmpty(_constantsResource.ApplicationVersion)
                            ? new Version(1, 0)
                            : new Version(_constantsResource.ApplicationVersion),
                        CurrentSyncRootId,
                        !AppEnvironmentUtils.IsPinningDisabled,
                        _constantsResource.RegisterSyncProviderWithShell,
                        EnforceShellReRegister(),
                        _constantsResource.RegisterSyncRootWithSearchIndexer,
                        CF_REGISTER_FLAGS.CF_REGISTER_FLAG_UPDATE |
                        CF_REGISTER_FLAGS.CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT |
                        CF_REGISTER_FLAGS.CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT,
                        policyFlags,
                        _distributorInfoResource.WebAppUrl
                    ),
                    cToken
                );
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Checked first so that a cancelled start never shows the retry prompt.
                cToken.ThrowIfCancellationRequested();
                QuestionDialogResult result = Notifications.ShowQuestionWindow?.Invoke(
                    SyncRootRegistrationFailedQuestionTitle,
                    SyncRootRegistrationFailedQuestionMessage,
                    SyncRootRegistrationFailedQuestionDescription,
                    false,
                    null,
                    false,
                    Messages.Retry,
                    Messages.Quit
                );
                // A missing dialog delegate gives a null result, which counts as Quit. Only an
                // explicit confirmation retries the loop.
                if (result?.UserConfirmed != true)
                {
                    // False is still returned in case Exit does not end the process immediately.
                    _environmentResource.Exit(ExitCode.ERROR_SYNC_ROOT_REGISTRATION_FAILED);
                    return false;
                }
            }
            catch (SyncRootRegistrationRejectedException ex)
            {
                // A rejection is never retried: it is logged, shown and followed by an exit.
                cToken.ThrowIfCancellationRequested();
                _logger.Error($"Windows rejected the sync root registration @ '{syncDir.Path()}'. " +
                              "Client cannot start.", ex);
                Notifications.ShowNotificationDialog?.Invoke(
                    NotificationSeverity.ERROR,
                    SyncRootRegistrationRejectedTitle,
                    GetRegistrationRejectedMessage(ex, syncDir),
                    false,
                    null,
                    false);
                _environmentResource.Exit(ExitCode.ERROR_SYNC_ROOT_REGISTRATION_FAILED);
                return false;
            }
        }

        // Reached only through cancellation, and in that case the client does not exit.
        return false;
    }

    private static string GetRegistrationRejectedMessage(SyncRootRegistrationRejectedException exception, string syncDir)
    {
        // ERROR_NOT_A_CLOUD_FILE selects the Nested message text, which is formatted with two
        // arguments and no HRESULT.
        if (exception.HResult == (int)HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_NOT_A_CLOUD_FILE))
        {
            return string.Format(SyncRootRegistrationRejectedNestedMessage, syncDir, Assets.ApplicationName);
        }

        // The HRESULT is the third format argument, so this resource string must have a {2}
        // placeholder.
        return string.Format(
            SyncRootRegistrationRejectedMessage, syncDir, Assets.ApplicationName,
            new HRESULT(exception.HResult));
    }

    /// <summary>
    /// Transmits the current activity status onto Windows to notify the user of client-side activities within the sync root.
    /// </summary>
    private void OnActivityStatusChanged(ActivityStatus status)
    {
        // Registration and both sync phases are all reported as populating. ERROR and any unmapped
        // status clear the provider flags.
        switch (status)
        {
            case ActivityStatus.IDLE:
                _syncProvider.SetProviderStatus(CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_IDLE);
                break;
            case ActivityStatus.SYNCING:
            case ActivityStatus.INITIAL_SYNC:
            case ActivityStatus.REGISTERING_SYNC_ROOT:
                _syncProvider.SetProviderStatus(CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_POPULATE_NAMESPACE);
                break;
            case ActivityStatus.OFFLINE:
                _syncProvider.SetProviderStatus(CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_CONNECTIVITY_LOST);
                break;
            case ActivityStatus.ERROR:
            default:
                _syncProvider.SetProviderStatus(CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_CLEAR_FLAGS);
                break;
        }
    }

    /// <summary>
    /// Will test whether relevant shell registration states have changed since the last application start, and will
    /// re-register the sync root if they have.
    /// </summary>
    private bool EnforceShellReRegister()
    {
        // When not using the shell registration, we never enforce it here
        if (!_constantsResource.RegisterSyncProviderWithShell) return false;

        // The force flag only applies when shell registration is enabled, because the check above
        // returns first.
        if (ForceReRegisterSyncRoot) return true;

        // First time install will not have registry entries: Do not force another re-registration
        bool? currentRegistrationState = AppEnvironmentUtils.QuerySyncRootRegistrationAllowsPinning(CurrentSyncRootId);
        // A null value means no registry entry exists yet, so the registration that follows
        // already writes the current state.
        if (currentRegistrationState == null) return false;

        // Re-registers when the stored AllowPinning value differs from the requested one. For
        // example, registry true with pinning disabled gives requested false, so enforce is true.
        bool enforce = currentRegistrationState != !AppEnvironmentUtils.IsPinningDisabled;

        if (enforce)
            _logger.Debug($"AllowPinning flag mismatch in current sync root shell registration " +
                          $"(Registry: {currentRegistrationState} Requested: {!AppEnvironmentUtils.IsPinningDisabled}). " +
                          $"Will enforce shell re-registration of sync root.");

        return enforce;
    }

    /// <summary>
    /// Calls all .Dispose methods of all relevant components and unregisters the cloud provider.
    /// The SyncRoot directory remains intact, must be deleted manually if required.
    /// </summary>
    public void Cleanup()
    {
        // The using blocks dispose _syncProvider before _watcher, and both are disposed even if
        // setting the status or stopping the watcher throws.
        using (_watcher)
        using (_syncProvider)
        {
            _syncProvider.SetProviderStatus(CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_DISCONNECTED);
            _watcher.Stop();
        }
    }
}
