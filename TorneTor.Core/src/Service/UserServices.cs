/*
 * Owns the lifetime of the per-user background services. Startup initializes every service before
 * starting any, and shutdown pauses them gracefully before stopping and disposing each one.
 * Connectivity changes reported by the tracker pause or resume a subset of them. The order of the
 * active list fixes the order of initialization, starting, pausing and stopping. The disconnect
 * list shares the same instances, so a service in both lists can be paused by either path and
 * resumed by either ResumeReconnect or ResumeAll.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Service.Activity;
using TorneTor.Service.Cleanup;
using TorneTor.Service.FileSystem;
using TorneTor.Service.Status;
using TorneTor.Service.Sync;
using TorneTor.Service.Transfer;
using TorneTor.Service.User;
using log4net;
using Ninject;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service
{
    public class UserServices : IUserServices
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(UserServices));

        private readonly IBackgroundService[] _activeBackgroundServices;
        private readonly IBackgroundService[] _pausedServicesOnDisconnect;

        [Inject]
        public UserServices(SyncService syncService, IFileSystemEventBufferService fileSystemEventBufferService, UserSyncService userSyncService,
            IConnectivityTracker connectivityTracker, IFileTransferService fileTransferService, IActivityService activityService,
            IAutoLockService autoLockService, ITimelineSyncService timelineSyncService, ISyncCustomShellStatusService statusSyncService,
            ILocalCleanupService localCleanupService)
        {
            // From construction on, connectivity changes pause or resume the disconnect subset,
            // independent of whether StartAsync has run.
            connectivityTracker.OnConnectivityChanged += OnConnectivityChanged;

            _activeBackgroundServices = new IBackgroundService[]
            {
                userSyncService,
                fileTransferService,
                fileSystemEventBufferService,
                statusSyncService,
                syncService,
                timelineSyncService,
                activityService,
                autoLockService,
                localCleanupService
            };

            // Services not listed here, such as the file system event buffer and the activity
            // service, keep running while disconnected.
            _pausedServicesOnDisconnect = new IBackgroundService[]
            {
                syncService,
                fileTransferService,
                userSyncService,
                timelineSyncService,
                autoLockService
            };
        }

        public async Task StartAsync(CancellationToken cToken)
        {
            // If any InitializeAsync throws, no service is started; the failure is logged as fatal
            // and rethrown to the caller.
            try
            {
                foreach(var service in _activeBackgroundServices)
                {
                    await service.InitializeAsync(cToken);
                }

                foreach (var service in _activeBackgroundServices)
                {
                    service.StartService();
                }
            }
            catch (Exception e)
            {
                _logger.Fatal("Failed to start user services.", e);
                throw;
            }
        }


        public async Task Stop(CancellationToken cToken)
        {
            try
            {
                await PauseAllAsync(cToken);
            }
            catch (OperationCanceledException)
            {
                _logger.Warn("Graceful execution stop of services timed out. Will stop immediately.");
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to gracefully pause execution of services. Will stop them immediately.", e);
            }

            // Runs even when pausing timed out or failed, using the same token, so every service
            // still gets a stop attempt.
            await StopAllServicesAsync(cToken);
        }

        private Task OnConnectivityChanged(bool isConnected, CancellationToken cToken)
        {
            if (isConnected)
            {
                ResumeReconnect();
                return Task.CompletedTask;
            }

            // Reconnect resumes services synchronously and returns a completed task; disconnect
            // awaits each pause in turn.
            return PauseDisconnect(cToken);
        }

        private async Task StopAllServicesAsync(CancellationToken cToken)
        {
            try
            {
                _logger.Debug("Stopping all services...");

                foreach (var backgroundService in _activeBackgroundServices)
                {
                    _logger.Debug("Stopping service: " + backgroundService.GetType().Name);

                    try
                    {
                        // A failing stop is logged and the loop moves on to the next service; that
                        // service is then not disposed, because Dispose follows the await.
                        await backgroundService.StopServiceAsync(cToken);
                        backgroundService.Dispose();
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Failed to stop service: " + backgroundService.GetType().Name, e);
                    }
                }

                _logger.Debug("Stopped all services.");
            }
            catch (Exception e)
            {
                _logger.Fatal("Failed to stop user services.", e);
            }
        }

        public async Task PauseAllAsync(CancellationToken cToken)
        {
            foreach (var service in _activeBackgroundServices)
            {
                // Pausing runs in list order; cancellation or any exception ends the loop and
                // leaves later services unpaused, and Stop catches both.
                cToken.ThrowIfCancellationRequested();

                try
                {
                    await service.PauseAndWaitPausedAsync(cToken);
                }
                catch (OperationCanceledException)
                {
                    _logger.Warn("Failed to gracefully pause service execution of '" + service.GetType().Name + "' in time.");
                    throw;
                }
            }
        }

        private async Task PauseDisconnect(CancellationToken cToken)
        {
            foreach (var service in _pausedServicesOnDisconnect)
            {
                // There is no per-service handling here: an exception leaves the remaining
                // disconnect services running and propagates to whoever awaits the handler.
                await service.PauseAndWaitPausedAsync(cToken);
            }
        }

        private void ResumeReconnect()
        {
            foreach (var service in _pausedServicesOnDisconnect)
            {
                service.ResumeService();
            }
        }

        /// <summary>
        /// Resumes all services, even the ones which are normally
        /// paused onDisconnect. Meant to be used at the end of 
        /// resynchronizing the sync tree.
        /// </summary>
        public void ResumeAll()
        {
            // Also resumes services that PauseAllAsync paused but that are absent from the
            // disconnect list.
            foreach (var service in _activeBackgroundServices)
            {
                service.ResumeService();
            }
        }
    }
}
