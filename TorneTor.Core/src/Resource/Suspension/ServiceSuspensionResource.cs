/*
 * Runs a caller-supplied operation while background file-system and user services are paused, then
 * restores them and reports a single SuspensionResult. RunSuspendedAsync sets an operational
 * status on the activity service and calls PrepareSuspension, which cancels both fetchers, pauses
 * the watcher and user services, resets the storage tracker and disables expected-event tracking.
 * It then runs the work delegate. In its finally block it clears the status and calls
 * ConcludeSuspension to re-enable the watcher, user services and event tracking. A failed resume
 * overrides any earlier result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Fetch;
using TorneTor.FileSystem.Local;
using TorneTor.Service;
using TorneTor.Service.Activity;
using log4net;

namespace TorneTor.Resource.Suspension
{
    public class ServiceSuspensionResource : IServiceSuspensionResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(ServiceSuspensionResource));

        private readonly IUserServices _userServices;
        private readonly ILocalFileSystemWatcher _fileSystemWatcher;
        private readonly IStorageTracker _storageTracker;
        private readonly ICloudViewRegistryBackgroundFetcher _cloudViewBackgroundFetcher;
        private readonly IThumbnailFetcher _thumbnailFetcher;
        private readonly IExpectedFileSystemEvents _expectedFileSystemEvents;
        private readonly IActivityService _activityService;

        public ServiceSuspensionResource(IUserServices userServices, ILocalFileSystemWatcher fileSystemWatcher,
            IStorageTracker storageTracker, ICloudViewRegistryBackgroundFetcher cloudViewBackgroundFetcher,
            IThumbnailFetcher thumbnailFetcher, IExpectedFileSystemEvents expectedFileSystemEvents, IActivityService activityService)
        {
            _userServices = userServices;
            _fileSystemWatcher = fileSystemWatcher;
            _storageTracker = storageTracker;
            _cloudViewBackgroundFetcher = cloudViewBackgroundFetcher;
            _thumbnailFetcher = thumbnailFetcher;
            _expectedFileSystemEvents = expectedFileSystemEvents;
            _activityService = activityService;
        }

        /// <summary>
        /// The work delegate runs only if preparation returned true. A false return from work gives
        /// ERROR_OPERATION, and exceptions are turned into ERROR_CANCELED or ERROR_GENERIC. The
        /// finally block runs on every path, so a resume failure replaces even a success. For
        /// example, if work returns true but Resume throws, the result is ERROR_RESUME.
        /// </summary>
        public async Task<SuspensionResult> RunSuspendedAsync(ActivityStatus operationStatus, Func<CancellationToken, Task<bool>> work, CancellationToken cToken)
        {
            _activityService.ApplyOperationalStatus(operationStatus);
            var result = SuspensionResult.SUCCESS;
            try
            {
                if (!await PrepareSuspension(cToken))
                {
                    result = SuspensionResult.ERROR_PREPARE;
                }
                else if (!await work(cToken))
                {
                    result = SuspensionResult.ERROR_OPERATION;
                }
            }
            catch (OperationCanceledException oce)
            {
                _logger.Debug("Suspended operation was canceled", oce);
                result = SuspensionResult.ERROR_CANCELED;
            }
            catch (Exception exc)
            {
                _logger.Error("Unexpected operation exception", exc);
                result = SuspensionResult.ERROR_GENERIC;
            }
            finally
            {
                _activityService.ClearOperationalStatus();
                if (!ConcludeSuspension())
                {
                    result = SuspensionResult.ERROR_RESUME;
                }
            }

            return result;
        }

        /// <summary>
        /// The steps run in order, so a throw partway leaves the earlier steps applied. The
        /// caller's finally still runs ConcludeSuspension afterwards. Cancellation is rethrown
        /// rather than returned as false, so the caller reports ERROR_CANCELED instead of
        /// ERROR_PREPARE.
        /// </summary>
        private async Task<bool> PrepareSuspension(CancellationToken cToken)
        {
            try
            {
                _cloudViewBackgroundFetcher.CancelAll();
                _thumbnailFetcher.CancelAll();
                _fileSystemWatcher.Pause();
                await _userServices.PauseAllAsync(cToken);
                await _storageTracker.ResetAsync(cToken);
                _expectedFileSystemEvents.Disabled = true;
                return true;
            }
            catch(OperationCanceledException)
            {
                _logger.Info("Service suspension preparations have been canceled.");
                throw;
            }
            catch (Exception exc)
            {
                _logger.Warn("Failed to prepare system for service suspension", exc);
                return false;
            }
        }

        /// <summary>
        /// This method is synchronous and takes no token, so it still runs after the operation was
        /// canceled. If Resume throws, ResumeAll is not reached and false is returned.
        /// </summary>
        private bool ConcludeSuspension()
        {
            try
            {
                _expectedFileSystemEvents.Disabled = false;
                _fileSystemWatcher.Resume();
                _userServices.ResumeAll();
                return true;
            }
            catch (Exception exc)
            {
                _logger.Warn("Failed to resume system services after service suspension", exc);
                return false;
            }
        }
    }
}
