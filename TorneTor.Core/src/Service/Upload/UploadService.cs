/*
 * Drives upstream sync. Each work round loads the ids of registry entries due for upload and
 * handles them one at a time, dispatching each entry to an endpoint chosen by its file type and
 * change type. Endpoint types are registered at initialization in a two-level map, and an instance
 * is resolved from the container on each lookup. Before dispatch, change flags made redundant by a
 * stronger change are concluded, and the endpoint's permission test may deny, revert or conclude
 * the change. Permanent errors store an error status on the entry, temporary ones pause the
 * service, and a rate limit also ends the round.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Exceptions;
using TorneTor.Resource.Settings;
using TorneTor.Service.Status;
using TorneTor.Service.Upload.Endpoints;
using log4net;
using Ninject;
using Ninject.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vanara.Extensions;
using TorneTor.Notification;
using Constants = TorneTor.Config.Constants;
using TorneTor.Utils;

namespace TorneTor.Service.Upload
{
    public class UploadService : ServiceComponent, IUploadService
    {
        /// <summary>
        /// Passed on every round to the query that loads ids, together with the auto-upload
        /// setting.
        /// </summary>
        private static readonly TimeSpan _syncDelay = Constants.UpstreamSyncDelay;
        private readonly ILog _logger = LogManager.GetLogger(typeof(UploadService));
        private readonly IResolutionRoot _resolutionRoot;
        private readonly IDbExecutor _dbExecutor;
        private readonly ISettingsResource _settingsResource;
        private readonly IConnectivityTracker _connectivityTracker;
        private readonly ISyncCustomShellStatusService _syncStatusResource;

        /// <summary>
        /// Maps file type to change type to endpoint Type. Only types are kept here; instances are
        /// resolved on each lookup.
        /// </summary>
        private readonly Dictionary<RegistryType, Dictionary<RegistryChangeType, Type>> _upstreamEndpoints = new();
        /// <summary>
        /// Maps a change flag to the flags it makes redundant when both are set. DELETED excludes
        /// every other flag, since its mask is the complement of DELETED. Create excludes CHANGED,
        /// Rename and Moved.
        /// </summary>
        private readonly Dictionary<RegistryChangeType, RegistryChangeType> _changeTypeExclusionRules = new()
        {
            { RegistryChangeType.DELETED, ~RegistryChangeType.DELETED },
            { RegistryChangeType.Create, RegistryChangeType.CHANGED |  RegistryChangeType.Rename | RegistryChangeType.Moved }
        };

        [Inject]
        public UploadService(IResolutionRoot resolutionRoot, ISyncCustomShellStatusService syncStatusResource, ISettingsResource settingsResource, IConnectivityTracker connectivityTracker, IDbExecutor dbExecutor)
        {
            _resolutionRoot = resolutionRoot;
            _settingsResource = settingsResource;
            _connectivityTracker = connectivityTracker;
            _syncStatusResource = syncStatusResource;
            _dbExecutor = dbExecutor;
        }

        public override Task InitializeAsync(CancellationToken cToken)
        {
            // Without this registration GetEndpoint finds nothing, and each change is only logged
            // and skipped.
            RegisterDefaultEndpoints();
            return Task.CompletedTask;
        }

        private void RegisterDefaultEndpoints()
        {
            //Document endpoints
            RegisterEndpoint<DocumentDeletedEndpoint>();
            // This one is registered by its interface type, so the container's binding for that
            // interface decides the concrete endpoint.
            RegisterEndpoint<IDocumentCreatedEndpoint>();
            RegisterEndpoint<DocumentMovedEndpoint>();
            RegisterEndpoint<DocumentRenamedEndpoint>();
            RegisterEndpoint<DocumentChangedEndpoint>();

            //Collection endpoints
            RegisterEndpoint<CollectionDeletedEndpoint>();
            RegisterEndpoint<CollectionCreatedEndpoint>();
            RegisterEndpoint<CollectionRenamedEndpoint>();
            RegisterEndpoint<CollectionMovedEndpoint>();
            
            //Folder endpoints
            RegisterEndpoint<FolderDeletedEndpoint>();
            RegisterEndpoint<FolderCreatedEndpoint>();
            RegisterEndpoint<FolderRenamedEndpoint>();
            RegisterEndpoint<FolderMovedEndpoint>();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // Once the map is cleared, lookups find no endpoint.
                _upstreamEndpoints.Clear();
            }
        }

        protected override async Task DoWorkAsync(CancellationToken cToken)
        {
            // Ids are loaded once per round, and each entry is loaded again by id when its turn
            // comes.
            var entryIds = await _dbExecutor.InvokeAsync<IRegistryPersistence, IEnumerable<string>>(
                (persistence, token) => persistence.LoadEntryIdsToSyncAsync(_syncDelay, _settingsResource.AutoUploadChanges, token),
                cToken);

            foreach (var entryId in entryIds)
            {
                // Cancellation is checked between entries. Inside an entry, only the handlers' use
                // of the token applies.
                cToken.ThrowIfCancellationRequested();

                // False comes only after a rate-limit response. The remaining ids wait for a later
                // round.
                bool continueWorking = await HandleRegistryChangeAsync(entryId, cToken);
                if (!continueWorking)
                    break;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S2583:Conditionally executed code should be reachable", Justification = "<Pending>")]
        private async Task<bool> HandleRegistryChangeAsync(string entryId, CancellationToken cToken)
        {
            // An entry removed after the id query comes back null here and is skipped below.
            var entry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((persistence, token) => persistence.LoadByIdAsync(entryId, token), cToken);

            // Skip this change if entry is not there or is already scheduled for deletion. The
            // change will then be handled when re-scanning.
            if (entry == null || entry.Status.HasFlag(RegistryStatus.DELETED))
                return true;

            // NONE means no change flag is left, so there is nothing to dispatch.
            if (entry.ChangeType == RegistryChangeType.NONE)
            {
                _logger.Debug($"Registry entry {entry.LogName} is no longer changed. Skipping.");
                return true;
            }

            try
            {
                // Redundant flags are concluded through their own endpoints before the main
                // endpoint runs.
                await MergeChangeTypesOnEntryAsync(entry, cToken);
                await HandleRegistryChangeWhileRunningAsync(entry, cToken);
                // The status is refreshed here only on success. On the permanent path it is
                // refreshed inside HandleUpstreamErrorCodeAsync.
                _syncStatusResource.UpdateSyncStatusById(entryId);
            }
            catch (PermanentException ex)
            {
                _logger.WarnFormat("Received a permanent exception while handling changes for entry '{0}': {1}", entryId, ex);
                // A permanent error writes the exception's error code into the entry status. The
                // loop then goes on with the next entry.
                await HandleUpstreamErrorCodeAsync(entry, ex.GetErrorCode(), cToken);
            }
            catch (TooManyRequestsException ex)
            {
                // Uses the server's RetryAfter when given, otherwise the configured error pause.
                // Returning false stops DoWorkAsync's loop.
                var retry = ex.RetryAfter ?? TimeSpan.FromSeconds(Constants.UpstreamPauseOnErrorSeconds);
                _logger.Warn($"Client has performed too many requests and will pause for {retry}: {ex.Message}");

                PauseFor(retry);
                return false;
            }
            catch (TemporaryException ex)
            {
                // A temporary error pauses the service but returns true, so the loop in
                // DoWorkAsync goes on with the next id.
                _logger.Warn($"Temporary exception in upload service: {ex.Message}");
                _logger.Debug(ex.StackTrace);
                _logger.Debug(ex.InnerException?.StackTrace);

                //paused until next round - service will continue to run when disconnected
                PauseFor(TimeSpan.FromSeconds(Constants.UpstreamPauseOnErrorSeconds));
            }

            return true;
        }

        /// <summary>
        /// Turns endpoint exceptions into the kinds HandleRegistryChangeAsync handles. Catch
        /// clauses are tried in order: InvalidOperationException becomes temporary,
        /// TemporaryException and NullReferenceException pass unchanged, and any other
        /// non-permanent exception is wrapped as temporary. PermanentException matches no clause
        /// and reaches the caller as it is.
        /// </summary>
        private async Task HandleRegistryChangeWhileRunningAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                await InvokeEndpointAsync(entry, cToken);
            }
            catch (InvalidOperationException ex)
            {
                throw new TemporaryException($"The operation could not be completed. This might have been caused by a regular service shutdown.", ex);
            }
            catch (TemporaryException)
            {
                throw;
            }
            catch (NullReferenceException)
            {
                // HandleRegistryChangeAsync does not catch NullReferenceException, so it leaves
                // the work round.
                throw;
            }
            catch (Exception ex) when (ex.IsTransientIOError())
            {
                throw new TemporaryException($"Unable to handle registry {entry.Id} event: {ex.Message}", ex);
            }
            catch (Exception ex) when (ex.IsConnectionError())
            {
                // A connection error also marks the tracker as disconnected before it is wrapped.
                _connectivityTracker.SetDisconnected();

                throw new TemporaryException($"Unable to handle registry {entry.Id} event: {ex.Message}", ex);
            }
            catch (Exception ex) when (ex is not PermanentException)
            {
                throw new TemporaryException($"Unable to handle registry {entry.Id} event: {ex.Message}", ex);
            }
        }

        private Task InvokeEndpointAsync(RegistryEntry entry, CancellationToken cToken)
        {
            return InvokeEndpointAsync(entry.FileType, entry.ChangeType, entry, cToken);
        }

        private async Task InvokeEndpointAsync(RegistryType registryType, RegistryChangeType changeType, RegistryEntry entry, CancellationToken cToken)
        {
            // A null endpoint means there is no matching registration, and the change is only
            // logged.
            var endpoint = GetEndpoint(registryType, changeType);

            if (endpoint == null)
            {
                _logger.Debug(
                    $"Cannot sync registry type '{registryType}' and change '{changeType}' for entry {entry.LogName}." +
                    $" No endpoint registered for this file type.");
                return;
            }

            _logger.Info(
                $"Trying to handle change '{endpoint.HandledChangeType}' for registry entry {entry.LogName}" +
                $" (EntityId: '{entry.EntityId}', RegistryId: '{entry.Id}', CollectionId: '{entry.CollectionId}')."
            );

            // When the test denies the change, handling ends here. HandleTestChangeAsync has
            // already reverted, recorded or concluded it as the test result asked.
            bool allowed = await HandleTestChangeAsync(endpoint, entry, cToken);
            if (!allowed)
                return;

            try
            {
                await endpoint.HandleChangeAsync(entry, cToken);
            }
            catch (ForbiddenException ex)
            {
                _logger.Warn($"User is not allowed to sync change {changeType} on {entry.LogName}. Change will be reverted.");
                // Forbidden on the change itself reverts it, passing the error response's code
                // when there is one, as in the duplicate unique collection raised on creation.
                await endpoint.RevertChangeAsync(entry, ex.ErrorResponse?.Code, cToken);
            }
            finally
            {
                // The finally block logs the end of handling even when the endpoint throws.
                _logger.Info($"Handling change '{endpoint.HandledChangeType}' for registry entry with id '{entry.Id}' finished.");
            }
        }

        private IUpstreamEndpoint GetEndpoint(RegistryType registryType, RegistryChangeType changeType)
        {
            // NONE carries no flag, so no endpoint applies.
            if (changeType == RegistryChangeType.NONE)
                return null;

            if (!_upstreamEndpoints.TryGetValue(registryType, out var changeTypeToEndpointType))
            {
                return null;
            }

            // Picks the first registered key whose flags are all set in changeType; with several
            // matches the dictionary's enumeration order decides. If no key matches, the default
            // pair gives a null type.
            var endpointType = changeTypeToEndpointType
                .FirstOrDefault(o => changeType.HasFlag(o.Key))
                .Value;

            var endpoint = _resolutionRoot.SafeGet(endpointType);

            // An object that is not an IUpstreamEndpoint becomes null here.
            return endpoint as IUpstreamEndpoint;
        }

        private void RegisterEndpoint<T>() where T : IUpstreamEndpoint
        {
            // The instance is resolved only to read the file type and change type it handles. Only
            // typeof(T) is stored.
            var instance = _resolutionRoot.SafeGet<T>();

            if (!_upstreamEndpoints.TryGetValue(instance.HandledRegistryType, out var endpoints))
            {
                endpoints = new Dictionary<RegistryChangeType, Type>
                {
                    { instance.HandledChangeType, typeof(T) }
                };
                _upstreamEndpoints.Add(instance.HandledRegistryType, endpoints);
            }
            else
            {
                if (endpoints.ContainsKey(instance.HandledChangeType))
                {
                    // A second endpoint for the same file type and change type is rejected with an
                    // exception.
                    throw new InvalidOperationException($"Endpoint for change type {instance.HandledChangeType} and file type {instance.HandledRegistryType} already registered.");
                }

                endpoints.Add(instance.HandledChangeType, typeof(T));
            }
        }

        public void ReplaceEndpoint(RegistryChangeType changeType, Type endpointType)
        {
            // Only existing registrations are overwritten, in every file type that has this change
            // type. No new entries are added.
            foreach (var registryTypeKeyValue in _upstreamEndpoints)
            {
                if (registryTypeKeyValue.Value.ContainsKey(changeType))
                {
                    registryTypeKeyValue.Value[changeType] = endpointType;
                }
            }
        }

        /// <summary>
        /// Invokes the endpoint-specific checks. If the change is denied, the method might choose
        /// to revert the change, record its error code or conclude it.
        /// </summary>
        /// <returns>True if the change was allowed, false if it was denied.</returns>
        private async Task<bool> HandleTestChangeAsync(IUpstreamEndpoint endpoint, RegistryEntry entry, CancellationToken cToken)
        {
            // The follow-up checks below are independent, so one denied test can revert, record an
            // error code and conclude together.
            ChangeTestResult endpointChangeTestResult = await endpoint.TestUserCanPerformChangeAsync(entry, cToken);
            if (endpointChangeTestResult.Allow)
            {
                return true;
            }

            if (endpointChangeTestResult.Type == ChangeTestResultType.DENY_AND_REVERT)
            {
                _logger.Warn($"User '{entry.UserId}' cannot perform '{endpoint.HandledChangeType}' up-sync on {entry.LogName}. The change will be reverted.");
                await endpoint.RevertChangeAsync(entry, cToken);
            }

            if (endpointChangeTestResult.ErrorCode.HasValue)
            {
                await HandleUpstreamErrorCodeAsync(entry, endpointChangeTestResult.ErrorCode.Value, cToken);
            }

            if (endpointChangeTestResult.AllowConcludeChange)
            {
                await endpoint.ConcludeChangeInRegistryAsync(entry, cToken);
            }

            return false;
        }

        private async Task HandleUpstreamErrorCodeAsync(RegistryEntry entry, RegistryStatus errorCode, CancellationToken cToken)
        {
            // Example: with Status = BulkUpload and error code X, the status becomes X plus
            // BulkUploadError, and BulkUpload is cleared.
            if (entry.Status.HasFlag(RegistryStatus.BulkUpload))
            {
                errorCode |= RegistryStatus.BulkUploadError;
            }

            entry.Status |= errorCode;
            entry.Status &= ~RegistryStatus.BulkUpload;

            // The stored status update gets the BulkUpload flag and the final error code, the same
            // values applied in memory above.
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                (persistence, token) => persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.BulkUpload, errorCode, token),
                cToken);

            // Folder errors also go to the notification handler, if one is set, with the file name
            // in both name arguments.
            if (errorCode.HasFolderError())
            {
                Notifications.OnFolderErrorHandler?.Invoke(errorCode, entry.FileName, entry.FileName);
            }
            _syncStatusResource.UpdateSyncStatusById(entry.Id);
        }

        /// <summary>
        /// Checks to see, if a given registry entry has multiple change types set where one excludes
        /// the other. If so, change types that can be handled more efficiently (the ones on the left
        /// of the dictionary) will get precedence over the ones that are set redundantly.
        /// </summary>
        private async Task MergeChangeTypesOnEntryAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // GetFlags works on the value read here, so the loop visits the flags present at the
            // start.
            var currentChangeTypes = entry.ChangeType.GetFlags();
            foreach (var changeType in currentChangeTypes)
            {
                if (!_changeTypeExclusionRules.TryGetValue(changeType, out var exlusionMask))
                {
                    continue;
                }

                // Example: DELETED|CHANGED gives ~DELETED & entry = CHANGED, so the CHANGED
                // endpoint concludes its change. CHANGED has no rule of its own and is skipped.
                if ((entry.ChangeType & exlusionMask) != RegistryChangeType.NONE)
                {
                    // Only flags actually present are cleared. For example,
                    // Create|Rename|CHANGED concludes Rename and CHANGED.
                    var toClearChangeTypes = (_changeTypeExclusionRules[changeType] & entry.ChangeType).GetFlags().ToArray();
                    _logger.Info($"Entry {entry.LogName} has change type '{changeType}' which automatically " +
                                 $"excludes other present change type(s) '{string.Join(", ", toClearChangeTypes)}'. " +
                                 $"Will clear those from the entry.");

                    await CancelUpstreamChangesForChangeTypes(entry, toClearChangeTypes, cToken);
                }
            }
        }

        private async Task CancelUpstreamChangesForChangeTypes(RegistryEntry entry, IEnumerable<RegistryChangeType> changeTypes, CancellationToken cToken)
        {
            foreach (var changeType in changeTypes)
            {
                // Each cleared flag is concluded through its own endpoint. A flag with no endpoint
                // is left as it is.
                var endpoint = GetEndpoint(entry.FileType, changeType);
                if (endpoint == null)
                {
                    continue;
                }
                await endpoint.ConcludeChangeInRegistryAsync(entry, cToken);
            }
        }
    }
}
