/*
 * Answers the Cloud Filter request to populate a placeholder directory with its child
 * placeholders. ShouldInvokeEndpoint first turns away excluded requesters, offline states and busy
 * states with a ready-made reply. InvokeEndpointAsync then checks that a user is logged in and
 * that the target is not the sync root. It resolves the directory's registry entry from the
 * placeholder identity, refreshes it through the background fetcher and loads its children from
 * the database. The children are transferred to the platform in batches, after which the
 * children's sync status is updated and the entry is marked fetched. Log and notification
 * throttling state is static, so every instance shares it.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Config;
using TorneTor.FileSystem.Fetch;
using TorneTor.Localization;
using TorneTor.Model;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Service;
using TorneTor.Service.Activity;
using TorneTor.Service.Status;
using TorneTor.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vanara.Extensions;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Callback.Endpoints
{
    public class FetchPlaceholdersEndpoint : CloudFilterResultCallbackEndpoint<CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS>
    {
        /// <summary>
        /// Window in seconds during which repeated exclusion log lines are only counted, not
        /// printed.
        /// </summary>
        private const int SUPPRESS_FETCH_BLOCK_WARNINGS_TIMEOUT_SECONDS = 60;

        /// <summary>
        /// Static flags shared by all instances: the no-user warning is shown once until a fetch
        /// with a user resets it, and the initial-sync toast is shown at most once.
        /// </summary>
        private static bool _shownLogInWarning;
        private static bool _shownInitialSyncNotification;
        /// <summary>
        /// Read and written only through Interlocked, since concurrent callbacks update the
        /// exclusion-log throttle.
        /// </summary>
        private static long _lastBlockedFetchWarningPrintedTicks;
        private static long _numBlockedFetchWarningsSinceLastPrint;

        private readonly IConnectivityTracker _connectivityTracker;
        private readonly IActivityService _activityService;
        private readonly IPlaceholderResource _placeholderResource;
        private readonly ISyncCustomShellStatusService _syncStatusService;
        private readonly IDbExecutor _dbExecutor;
        private readonly ICloudViewRegistryBackgroundFetcher _cloudViewBackgroundFetcher;
        private readonly TorneTor.Resource.Settings.ISettingsResource _settingsResource;

        protected override int EndpointTimeoutSeconds => -1;

        public FetchPlaceholdersEndpoint(
            IDbExecutor dbExecutor,
            ICloudViewRegistryBackgroundFetcher cloudViewBackgroundFetcher,
            ISyncCustomShellStatusService syncStatusService,
            IPlaceholderResource placeholderResource,
            IActivityService activityService,
            IConnectivityTracker connectivityTracker,
            TorneTor.Resource.Settings.ISettingsResource settingsResource
        ) : base(CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS)
        {
            _dbExecutor = dbExecutor;
            _cloudViewBackgroundFetcher = cloudViewBackgroundFetcher;
            _syncStatusService = syncStatusService;
            _placeholderResource = placeholderResource;
            _connectivityTracker = connectivityTracker;
            _settingsResource = settingsResource;
            _activityService = activityService;
        }

        /// <summary>
        /// Checks run in a fixed order: excluded requester, then backend connectivity, then a
        /// running activity. The first failing check puts its reply in preCheckOpResult and returns
        /// false; only when all pass is NoResult set and true returned.
        /// </summary>
        protected override bool ShouldInvokeEndpoint(out OpResult preCheckOpResult)
        {
            if (IsRequesterExcluded(ProcessInfo.ImagePath))
            {
                PrintExclusionToLogIfNecessary();
                // Population stays enabled here, so the directory remains unpopulated and a later
                // request from another process can still fetch it.
                preCheckOpResult = GetEmptyResultWithFetchEnabled();
                return false;
            }
            if (!_connectivityTracker.IsConnectedToBackend)
            {
                Logger.Debug($"Fetching placeholders for '{Obfuscator.Path(FullPath)}' failed. No network connection.");
                preCheckOpResult = ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE, $"Fetching placeholders for '{FullPath}' failed. No network connection.");
                return false;
            }
            if (_activityService.HasActiveOperation)
            {
                preCheckOpResult = HandleActiveOperationError(FullPath);
                return false;
            }

            preCheckOpResult = OpResult.NoResult;
            return true;
        }

        protected override void OnBeforeCfExecute()
        {
            TouchDirectoryForListing();
        }

        /// <summary>
        /// Opens a listing handle on the directory and disposes it at once. An invalid handle or an
        /// exception is only logged, so the request always goes on to be answered.
        /// </summary>
        private void TouchDirectoryForListing()
        {
            try
            {
                using (var dirHandle = CFNativeHelper.ObtainDirectoryListingHandle(FullPath))
                {
                    if (dirHandle.IsInvalid)
                    {
                        Win32Error win32Error = Kernel32.GetLastError();
                        Logger.Debug($"Could not open \"{Obfuscator.Path(FullPath)}\" for listing before answering: {win32Error}");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug($"Could not open \"{Obfuscator.Path(FullPath)}\" for listing before answering", e);
            }
        }

        protected override async Task<OpResult> InvokeEndpointAsync(CancellationToken cToken)
        {
            Logger.Info($"OnFetchPlaceholders by \"{ProcessInfo.ImagePath}\"(\"{ProcessInfo.CommandLine}\") ProcID: {ProcessInfo.ProcessId} Directory: \"{Obfuscator.Path(FullPath)}\" Thread: {Environment.CurrentManagedThreadId} Session: {ProcessInfo.SessionId} Flags: {Context.CallbackParams.FetchPlaceholders.Flags} Pattern: \"{ObfuscatePattern(Context.CallbackParams.FetchPlaceholders.Pattern)}\" {CFHelper.DescribeRequest(Context.CallbackInfo)}");
            // A user count of zero means no one is logged in, and the directory is answered empty.
            if (await AreNoUsersLoggedInAsync(cToken))
            {
                return HandleNoUserLoggedInOnFetch();
            }

            // Reset after a user is found, so the next no-user episode warns and notifies again.
            _shownLogInWarning = false;

            // The sync root itself is answered with an empty listing whose population is marked
            // complete.
            if (IsSyncRootFetch(FullPath))
            {
                return GetEmptyResultWithFetchDisabled();
            }

            return await HandlePlaceholderFetchOnDirectory(FullPath, cToken);
        }

        private static string ObfuscatePattern(string pattern)
        {
            return pattern is null or "*" ? pattern : Obfuscator.Path(pattern);
        }

        private bool IsRequesterExcluded(string requesterPath)
        {
            // Only the requester's file name is matched, lowercased. An empty name or a missing
            // exclusion setting means the requester is not excluded.
            string fileName = System.IO.Path.GetFileName(requesterPath);
            if (fileName.IsNullOrEmpty())
            {
                return false;
            }
            return _settingsResource.IgnoreFetchRequestsFrom?.Contains(fileName.ToLower()) ?? false;
        }

        /// <summary>
        /// When throttling is on, a line is printed at most once per window and carries the count
        /// of requests suppressed since the last line. The first call always prints, because the
        /// stored timestamp starts at zero. Example: a line at t=0, five blocked requests at
        /// t=10..50s that are only counted, then a request at t=70s prints "Blocked a total of 5
        /// requests" and resets the counter.
        /// </summary>
        private void PrintExclusionToLogIfNecessary()
        {
            long numBlockedRequests = 0;
            if (Constants.ReduceBlockedCFCallbackSpam)
            {
                long currentTicks = DateTime.UtcNow.Ticks;
                long lastPrintedTicks = Interlocked.Read(ref _lastBlockedFetchWarningPrintedTicks);
                // Integer division truncates, so 60.9 s counts as 60 and is still suppressed.
                long deltaInSeconds = (currentTicks - lastPrintedTicks) / TimeSpan.TicksPerSecond;

                if (deltaInSeconds <= SUPPRESS_FETCH_BLOCK_WARNINGS_TIMEOUT_SECONDS)
                {
                    Interlocked.Increment(ref _numBlockedFetchWarningsSinceLastPrint);
                    return;
                }
                Interlocked.Exchange(ref _lastBlockedFetchWarningPrintedTicks, currentTicks);
                numBlockedRequests = Interlocked.Exchange(ref _numBlockedFetchWarningsSinceLastPrint, 0);
            }
            Logger.Debug($"Fetching placeholders by '{ProcessInfo.ImagePath}' for directory: \"{Obfuscator.Path(FullPath)}\" was rejected. Image name is in exclusion list.{(numBlockedRequests > 0 ? $" Blocked a total of {numBlockedRequests} requests since this warning was last shown." : "")}");
        }

        private static bool IsSyncRootFetch(string fullCallbackPath)
        {
            // A path outside the sync directory throws instead of being treated as a fetch.
            var internalPath = DataPathUtils.EnsureIsInternalRelativePath(fullCallbackPath) ?? throw new ArgumentException($"Provided path '{fullCallbackPath}' is not relative to the sync directory.");
            // Stripping backslashes makes "\" and "" both count as the root.
            string trimmedPath = internalPath.Trim('\\');
            return trimmedPath.Length == 0;
        }

        /// <summary>
        /// Resolution order: placeholder identity, then registry entry, then a directory check,
        /// then the pinning check. A missing identity or entry is reported as corrupt metadata. A
        /// pinned entry is answered OK with no transfer.
        /// </summary>
        private async Task<OpResult> HandlePlaceholderFetchOnDirectory(string fullDirectoryPath, CancellationToken cToken)
        {
            string? identity = Placeholder.IdentityFromPointer(Context.CallbackInfo.FileIdentity, Context.CallbackInfo.FileIdentityLength);
            if (identity == null)
            {
                Logger.Error($"Placeholder is missing file identity for path \"{Obfuscator.Path(fullDirectoryPath)}\"");
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_METADATA_CORRUPT, $"Placeholder is missing file identity for path \"{fullDirectoryPath}\"");
            }

            RegistryEntry? entry = await GetEntryForIdentityAsync(identity, fullDirectoryPath, cToken);
            if (entry == null)
            {
                Logger.Error($"Cannot find registry entry for identity '{identity}' on path '{Obfuscator.Path(fullDirectoryPath)}'.");
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_METADATA_CORRUPT, $"Cannot find registry entry for identity '{identity}' on path '{fullDirectoryPath}'.");
            }
            if (!entry.FileType.IsDirectoryRepresentation())
            {
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_INVALID_REQUEST, "Cannot fetch placeholders on file " + entry.LogName + ".");
            }
            // While an entry is being pinned, the placeholder fetch is not run.
            if (entry.IsPinning)
            {
                Logger.Info("Won't fetch placeholders on " + entry.LogName + " as it is currently being pinned.");
                return OkOpResult();
            }

            return await FetchAndCreatePlaceholdersForEntryAsync(entry, cToken);
        }

        /// <summary>
        /// Cancellation is rethrown to the caller. Connection errors mark the tracker disconnected
        /// and report the network as unavailable. Any other exception, including a rejected
        /// transfer from NotifyAPI, becomes an unsuccessful status.
        /// </summary>
        private async Task<OpResult> FetchAndCreatePlaceholdersForEntryAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                long fetchStartTimeStamp = Stopwatch.GetTimestamp();

                RegistryEntry[]? children = await FetchAllChildEntriesForAsync(entry, cToken);
                if (children == null)
                {
                    // A background fetch that did not succeed is answered with an error status.
                    return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_UNSUCCESSFUL, $"Fetching placeholders for " + entry.LogName + " failed.");
                }

                // The children's status update and the FETCHED mark come only after the transfer
                // has returned without throwing.
                uint placeholdersCreatedTotal = CreatePlaceholders(children);
                await OnPostExecuteAsync(placeholdersCreatedTotal, entry, cToken);

                Logger.Info($"Fetch placeholders operation finished. Created {placeholdersCreatedTotal}/{children.Length} requested placeholders in {entry.LogName}. Took: {Stopwatch.GetElapsedTime(fetchStartTimeStamp).TotalMilliseconds}ms");
            }
            catch (OperationCanceledException)
            {
                Logger.DebugFormat("Fetching placeholders for " + entry.LogName + " was canceled.");
                throw;
            }
            catch (Exception e) when (e.IsConnectionError())
            {
                Logger.Debug($"Fetching placeholders for " + entry.LogName + " failed due to a network error", e);
                _connectivityTracker.SetDisconnected();
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE, "Fetching placeholders for " + entry.LogName + " failed.");
            }
            catch (Exception e)
            {
                Logger.Debug($"Fetching placeholders for " + entry.LogName + " failed", e);
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_UNSUCCESSFUL, $"Fetching placeholders for " + entry.LogName + " failed.");
            }
            return OpResult.NoResult;//cfapi will return by itself
        }

        /// <summary>
        /// The background fetch refreshes the entry first, and only a FAILED result aborts.
        /// Otherwise the children are read from the local database by parent id, so the listing
        /// reflects whatever the fetch stored.
        /// </summary>
        private async Task<RegistryEntry[]?> FetchAllChildEntriesForAsync(RegistryEntry entry, CancellationToken cToken)
        {
            FetchResult fetchResult = await _cloudViewBackgroundFetcher.FetchAsync(entry, cToken);
            if (fetchResult == FetchResult.FAILED)
            {
                Logger.Debug($"Placeholder fetch from this callback failed with status {fetchResult}");
                return null;
            }
            return (await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadByParentIdAsync(entry.Id, token), cToken)).ToArray();
        }

        private async Task<bool> AreNoUsersLoggedInAsync(CancellationToken cToken)
        {
            return await _dbExecutor.InvokeAsync((IUserPersistence p, CancellationToken token) => p.CountAsync(token), cToken) == 0;
        }

        /// <summary>
        /// Builds the parameters for a reply that carries only a completion status, with population
        /// marked complete.
        /// </summary>
        protected override CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS? GetParamInstanceWithStatus(NTStatus completionStatus)
        {
            return new CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS()
            {
                CompletionStatus = completionStatus,
                Flags = CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION
            };
        }

        /// <summary>
        /// The children's status is refreshed only when at least one placeholder was created. The
        /// FETCHING-to-FETCHED update runs either way.
        /// </summary>
        private async Task OnPostExecuteAsync(uint placeholdersCreatedTotal, RegistryEntry? fetchedParent, CancellationToken cToken)
        {
            if (fetchedParent == null)
            {
                return;
            }

            if (placeholdersCreatedTotal > 0)
            {
                await _syncStatusService.UpdateSyncStatusForAllChildrenOfAsync(fetchedParent, cToken, $"OnPostExecuteAsync");
            }

            await MarkFetchedAsync(fetchedParent, cToken);
        }

        private OpResult HandleNoUserLoggedInOnFetch()
        {
            // The warning and the notification fire once per no-user episode; InvokeEndpointAsync
            // clears the flag once a user exists.
            if (!_shownLogInWarning)
            {
                Logger.Warn($"No user is logged in. Cannot fetch placeholders.");
                _shownLogInWarning = true;
                Notifications.ShowNoUserLoggedInNotification?.Invoke();
            }
            return GetEmptyResultWithFetchDisabled();
        }

        /// <summary>
        /// Every branch ends in REQUEST_ABORTED and differs only in logging and message. The
        /// initial-sync branch also shows a toast the first time it is reached. Sync-root
        /// registration logs only. Any other activity falls through to a generic "another
        /// operation" reply.
        /// </summary>
        private OpResult HandleActiveOperationError(string fullCallbackPath)
        {
            switch (_activityService.ActivityStatus)
            {
                case ActivityStatus.INITIAL_SYNC:
                    Logger.Warn($"Client is still running initial sync. Cannot fetch placeholders right now for \"{Obfuscator.Path(fullCallbackPath)}\"");
                    if (!_shownInitialSyncNotification)
                    {
                        _shownInitialSyncNotification = true;
                        Notifications.ShowToast?.Invoke(ToastSettings.Warn(Messages.OperationNotAllowedDuringInitialSync, "initial_sync_warning"));
                    }
                    return ErrorOpResult(
                        CFNTStatus.STATUS_CLOUD_FILE_REQUEST_ABORTED,
                        $"Client is still initializing. Please wait. \"{fullCallbackPath}\""
                    );
                case ActivityStatus.REGISTERING_SYNC_ROOT:
                    Logger.Warn($"Client is still attempting to register the sync root. Cannot fetch placeholders right now for \"{Obfuscator.Path(fullCallbackPath)}\"");
                    return ErrorOpResult(
                        CFNTStatus.STATUS_CLOUD_FILE_REQUEST_ABORTED,
                        $"Client is still initializing. Please wait. \"{fullCallbackPath}\""
                    );
                default:
                    Logger.Warn($"Cannot fetch placeholder for \"{Obfuscator.Path(fullCallbackPath)}\" while another {_activityService.ActivityStatus} operation is currently active.");
                    break;
            }
            return ErrorOpResult(
                CFNTStatus.STATUS_CLOUD_FILE_REQUEST_ABORTED,
                $"Another operation is currently in progress. Please wait. \"{fullCallbackPath}\""
            );
        }

        /// <summary>
        /// An empty child list still needs one empty transfer with population disabled, so the
        /// platform gets an answer; its processed count, normally 0, is returned.
        /// </summary>
        private uint CreatePlaceholders(Span<RegistryEntry> children)
        {
            if (children.Length == 0)
            {
                // Notify on empty results is special
                return NotifyAPI(CreateEmptyPayload(CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION));
            }

            int BATCH_SIZE = Constants.DocumentFetchBatchSize;
            // With, say, a batch size of 100 and 250 children: ceil(2.5) = 3 batches; 100 or fewer
            // children give a single batch.
            int numBatchesTotal = children.Length > BATCH_SIZE ? (int)Math.Ceiling((double)children.Length / BATCH_SIZE) : 1;
            uint placeholdersCreatedTotal = 0;
            int numConsumedEntries = 0;
            for (int batchNum = 0; batchNum < numBatchesTotal; batchNum++)
            {
                // Each slice starts at batchNum * BATCH_SIZE and its length is capped by what is
                // left. For 250 children and a size of 100 that gives 0–99, 100–199 and 200–249,
                // which is 50 entries.
                Span<RegistryEntry> entriesInBatch = children.Slice(batchNum * BATCH_SIZE, Math.Min(children.Length - numConsumedEntries, BATCH_SIZE));
                numConsumedEntries += entriesInBatch.Length;

                // Only the last batch marks the directory as fully populated. Earlier batches use
                // no flag, so the transfer stays open for the batches that follow.
                CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS flags =
                    (batchNum == numBatchesTotal - 1) ? CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION : CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_NONE;

                placeholdersCreatedTotal += CreateTransferPlaceholderBatch(entriesInBatch, in flags);
            }
            // If no batch created anything, for example because every batch produced no create
            // infos, an empty completing transfer is sent instead.
            if (placeholdersCreatedTotal == 0)
            {
                // Notify on empty results is special
                return NotifyAPI(CreateEmptyPayload(CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION));
            }
            return placeholdersCreatedTotal;
        }

        /// <summary>
        /// Children are built as placeholders already marked in sync. If none yield a create info,
        /// the batch sends nothing to the platform and counts 0.
        /// </summary>
        private uint CreateTransferPlaceholderBatch(ReadOnlySpan<RegistryEntry> childrenInBatch, in CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS flags)
        {
            using var createInfos = _placeholderResource.GetPlaceholderCreateInfoForAll(childrenInBatch, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
            int numPlaceholders = createInfos.CldInfos.Length;

            if (numPlaceholders == 0)
            {
                return 0;
            }

            // The unmanaged array is freed when the method exits, which is after NotifyAPI has
            // returned, so it stays valid for the whole platform call.
            using var placeholderArray = (SafeHGlobalHandle)createInfos.CldInfos.MarshalToPtr(Marshal.AllocHGlobal, out _);

            CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS payload = new()
            {
                CompletionStatus = 0,
                Flags = flags,
                PlaceholderArray = placeholderArray,
                PlaceholderCount = (uint)numPlaceholders,
                PlaceholderTotalCount = numPlaceholders
            };

            return NotifyAPI(payload);
        }

        /// <summary>
        /// Wraps the payload, builds the operation info from the current callback and executes it.
        /// A failed HRESULT is logged and thrown as CloudFilterException. On success, the
        /// platform's EntriesProcessed, written back into opParam through the ref, is the count
        /// returned.
        /// </summary>
        private uint NotifyAPI(CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS payload)
        {
            CF_OPERATION_PARAMETERS opParam = CF_OPERATION_PARAMETERS.Create(payload);

            CF_CALLBACK_INFO callbackInfo = Context.CallbackInfo;
            CF_OPERATION_INFO cfOpInfo = CFHelper.MakeOpInfo(CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS, in callbackInfo);
            HRESULT res = ExecuteCfOperation(in cfOpInfo, ref opParam);
            if (res.Failed)
            {
                Logger.Warn($"{nameof(CfExecute)} for {cfOpInfo.Type} to \"{Obfuscator.Path(FullPath)}\" with {payload.PlaceholderCount} placeholder(s) (Flags: {payload.Flags}) was rejected with {res}. Requester: \"{ProcessInfo.ImagePath}\" ProcID: {ProcessInfo.ProcessId} {CFHelper.DescribeRequest(Context.CallbackInfo)}");
                throw new CloudFilterException("Transferring placeholders to '" + Obfuscator.Path(FullPath) + "' failed", res);
            }
            Logger.Debug($"Transferred {payload.PlaceholderCount} placeholder(s) to '{Obfuscator.Path(FullPath)}' (Flags: {payload.Flags}): {opParam.TransferPlaceholders.EntriesProcessed} processed.");
            return opParam.TransferPlaceholders.EntriesProcessed;
        }

        private Task MarkFetchedAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // FETCHING is removed and FETCHED added, which ends the entry's initial sync.
            return _dbExecutor.ExecuteAsync((IRegistryPersistence p, CancellationToken token) => p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.FETCHING, RegistryStatus.FETCHED, token), cToken);
        }

        /// <summary>
        /// A transfer with no array and zero counts. Only the flags decide whether the directory
        /// counts as fully populated.
        /// </summary>
        private static CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS CreateEmptyPayload(CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS flags)
        {
            return new CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS()
            {
                PlaceholderArray = IntPtr.Zero,
                PlaceholderCount = 0,
                PlaceholderTotalCount = 0,
                EntriesProcessed = 0,
                Flags = flags,
                CompletionStatus = 0
            };
        }

        /// <summary>
        /// Marks the directory fully populated, so no further population requests are expected for
        /// it.
        /// </summary>
        private static OpResult GetEmptyResultWithFetchDisabled()
        {
            return GetEmptyResult(CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION);
        }

        /// <summary>
        /// Leaves population enabled, so the directory can be requested again later.
        /// </summary>
        private static OpResult GetEmptyResultWithFetchEnabled()
        {
            return GetEmptyResult(CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_NONE);
        }

        private static OpResult GetEmptyResult(CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS flags)
        {
            return new OpResult(CF_OPERATION_PARAMETERS.Create(CreateEmptyPayload(flags)));
        }

        /// <summary>
        /// Looks the entry up by placeholder identity first. If none is found, it logs an error and
        /// falls back to the database lookup by the internal relative path.
        /// </summary>
        private async Task<RegistryEntry?> GetEntryForIdentityAsync(string identity, string path, CancellationToken cToken)
        {
            RegistryEntry? entry = await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadByIdAsync(identity, token), cToken);

            if (entry != null)
            {
                return entry;
            }

            Logger.Error($"Failed to get entry for '{Obfuscator.Path(path)}' via placeholder identity '{identity}' this could indicate a serious issues! Will fall back to path search.");
            var internalFilePath = DataPathUtils.EnsureIsInternalRelativePath(path);
            return await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadByFilePathAsync(internalFilePath, token), cToken);
        }
    }
}
