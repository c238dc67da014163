/*
 * Starts and stops the application's services in a fixed order and handles logging out back to the
 * login window. StartAsync logs the loaded settings and checks for an earlier crash. It then uses
 * an empty lock file to detect a previous run that did not shut down, and brings up COM
 * dispatching, the shell communication server, the cloud filter, initial and tenant sync, user
 * services and hot keys. Stop deletes the lock file first and then tears the services down, so a
 * lock file found at the next start shows that Stop was not reached or could not delete it. All
 * collaborators arrive through Ninject constructor injection and are held for the object's
 * lifetime.
 */
using TorneTor.Communication.Shell.Server;
using TorneTor.Config;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Resource;
using TorneTor.Resource.Cleanup;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Resource.InitialSync;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Tenants;
using TorneTor.Resource.Users;
using TorneTor.Resources;
using TorneTor.Service;
using TorneTor.Service.Dispatching;
using log4net;
using Ninject;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor
{
    public class Core : ICore
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(Core));

        private readonly ISettingsResource _settingsResource;
        private readonly ILogoutResource _logoutResource;
        private readonly IUserServices _userServices;
        private readonly IErrorReportingResource _errorReportingResource;
        private readonly IThumbnailResource _thumbnailResource;
        private readonly IInitialSyncResource _initialSyncResource;
        private readonly IShellCommunicationServer _shellCommunicationServer;
        private readonly ICOMDispatchingService _comDispatching;
        private readonly CloudFilterAPI.ICloudFilterResource _cloudFilterResource;
        private readonly IUserResource _userResource;
        private readonly ITenantSyncResource _tenantSyncResource;
        private readonly ILocalCleanupResource _localCleanupResource;
        private readonly IUncaughtExceptionResource _uncaughtExceptionResource;
        private readonly IHotKeyService _hotKeyService;
        private readonly IConnectivityTracker _connectivityTracker;

        [Inject]
        public Core(
            ILogoutResource logoutResource,
            ISettingsResource settingsResource,
            IUserServices userServices,
            IErrorReportingResource errorReportingResource,
            IThumbnailResource thumbnailResource,
            IInitialSyncResource initialSyncResource,
            IShellCommunicationServer shellCommunicationServer,
            ICOMDispatchingService comDispatching,
            CloudFilterAPI.ICloudFilterResource cloudFilterResource,
            IUserResource userResource,
            ITenantSyncResource tenantSyncResource,
            ILocalCleanupResource localCleanupResource,
            IUncaughtExceptionResource uncaughtExceptionResource,
            IHotKeyService hotKeyService,
            IConnectivityTracker connectivityTracker
            )
        {
            _settingsResource = settingsResource;
            _logoutResource = logoutResource;
            _userServices = userServices;
            _errorReportingResource = errorReportingResource;
            _thumbnailResource = thumbnailResource;
            _initialSyncResource = initialSyncResource;
            _shellCommunicationServer = shellCommunicationServer;
            _comDispatching = comDispatching;
            _cloudFilterResource = cloudFilterResource;
            _userResource = userResource;
            _tenantSyncResource = tenantSyncResource;
            _localCleanupResource = localCleanupResource;
            _uncaughtExceptionResource = uncaughtExceptionResource;
            _hotKeyService = hotKeyService;
            _connectivityTracker = connectivityTracker;
        }

        public async Task StartAsync(CancellationToken cToken)
        {
            // The token is checked only once at entry; every later step receives it and is left to
            // honour it itself.
            cToken.ThrowIfCancellationRequested();

            _logger.Info($"Loaded settings:\n{_settingsResource.GetSettingsDumpString()}");

            // Awaited before the lock file is examined or created, so an earlier crash is handled
            // before this run marks itself as started.
            await _uncaughtExceptionResource.CheckForAndReportPreviousCrashAsync(cToken);

            // A lock file left by an earlier run is reported as an incorrect shutdown only when
            // Constants.ReportBadExit is true, and in that case the existing file is left as it
            // is. In every other case, including a first start with no file, an empty lock file is
            // written.
            if (HasLockFile() && Constants.ReportBadExit)
            {
                await _errorReportingResource.ReportErrorAsync(
                    CommunicationService.Model.ErrorReportTag.INCORRECT_SHUTDOWN,
                    string.Format(Messages.NotStoppedCorrectly, Assets.ApplicationName), cToken);
            }
            else
            {
                // WriteAllBytes overwrites a leftover file when reporting is switched off, so both
                // branches end with the lock file present.
                CreateLockFile();
            }

            // COM dispatching starts before the shell server and cloud filter, and Stop shuts it
            // down last.
            _comDispatching.StartService();
            // This call is not awaited, so startup continues without waiting for it; false and the
            // token are passed straight through.
            _localCleanupResource.EnqueueObsoleteFoldersForDeletionInBackground(false, cToken);

            await _shellCommunicationServer.StartAsync(Constants.IntercomName, cToken);

            await _cloudFilterResource.InitAsync(cToken);
            // Initial sync finishes before the active-user check. Tenant sync runs only when that
            // check returns true, so a start with nobody logged in skips it.
            await _initialSyncResource.RunInitialSync(cToken);
            if (await _userResource.HasActiveUserAsync(cToken))
            {
                await _tenantSyncResource.SyncAllTenantsAsync(cToken);
            }
            // User services and hot keys start last, after all syncing has completed; Stop halts
            // them before the other services.
            await _userServices.StartAsync(cToken);
            _hotKeyService.Start();
        }

        /// <summary>
        /// Runs in roughly the reverse order of StartAsync, beginning with the lock file so a clean
        /// exit leaves none behind.
        /// </summary>
        public async Task Stop(CancellationToken cToken)
        {
            // A failed delete is only logged as a warning so the rest of shutdown still runs. The
            // file then stays, and the next start may report an incorrect shutdown.
            try
            {
                DeleteLockFile();
            }
            catch (Exception e)
            {
                _logger.Warn("Could not remove lock file", e);
            }

            await _connectivityTracker.DisposeAsync();
            _hotKeyService.Stop();

            await _userServices.Stop(cToken);

            // These three calls are synchronous and take no token; only the final COM dispatching
            // stop is awaited with the token.
            _cloudFilterResource.Cleanup();
            _shellCommunicationServer.Stop();
            _thumbnailResource.ClearThumbnailCache();
            await _comDispatching.StopServiceAsync(cToken);
        }

        /// <summary>
        /// Closes all windows and shows the login window only when LogoutAllAsync returns true. On
        /// false the UI is left unchanged. The logout itself cannot be cancelled.
        /// </summary>
        public async Task LogoutAndShowLoginWindowAsync()
        {
            if (!await _logoutResource.LogoutAllAsync(CancellationToken.None))
            {
                return;
            }

            // Both delegates are invoked through ?. so an unset one is skipped instead of
            // throwing; windows are closed before the login window opens.
            Notifications.CloseAllOpenWindows?.Invoke();
            Notifications.ShowLoginWindow?.Invoke();
        }

        /// <summary>
        /// Only the file's existence is the signal; its contents are never read.
        /// </summary>
        private bool HasLockFile()
        {
            return File.Exists(Constants.LockFilePath);
        }

        private void CreateLockFile()
        {
            File.WriteAllBytes(Constants.LockFilePath, new byte[0]);
        }

        private void DeleteLockFile()
        {
            // File.Delete does not throw for a missing file, but it can throw on access or I/O
            // errors, which Stop catches.
            File.Delete(Constants.LockFilePath);
        }
    }
}
