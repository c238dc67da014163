/*
 * Keeps the shell icon overlays of synchronized files and folders in line with their registry
 * entries. Callers queue registry ids through the public UpdateSyncStatus methods, which add them
 * to a thread-safe bag and ask the polling base class for a run. Each run drains the bag into a
 * working set and recomputes file states. It pushes each changed state to the custom placeholder
 * state and stores it, then walks the affected folders upward, OR-ing child states into each
 * folder until a folder no longer changes. Ids left behind by a pause or a failure stay in the
 * working set for the next run, and entries flagged NEEDS_ICON_UPDATE are queued again once a
 * batch has been fully drained.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Shell;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Resource.Settings;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;
using Ninject;
using Ninject.Syntax;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Vanara.Extensions;
using RegistryState = TorneTor.Model.Registry.RegistryStatus;

namespace TorneTor.Service.Status
{
    /// <summary>
    /// This service wraps <see cref="ICustomPlaceholderState.SetFileStatesAsync"/> and
    /// <see cref="ICustomPlaceholderState.SetFolderStatesAsync"/> to set the correct icon
    /// overlay state for files and folder (aggregated for all files, which are children of a folder)
    /// for synchronized items.
    /// Only items with <see cref="RegistryState.NEEDS_ICON_UPDATE"/> set are considered for updates.
    /// </summary>
    public class SyncCustomShellStatusService : PollingBackgroundService, ISyncCustomShellStatusService
    {
        #region Private members

        /// <summary>
        /// Passed to the polling base class as the interval between regular runs.
        /// </summary>
        private static readonly TimeSpan _iconRefreshInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Flags a child can pass up to its folder; they are OR-ed into the mask handed to
        /// GetChildIconStatesAsync.
        /// </summary>
        private static readonly IconStatus[] _nonInheritedIconStates =
        [
            IconStatus.ERROR,
            IconStatus.ARCHIVED,
            IconStatus.AUDITED,
            IconStatus.SYNC,
            IconStatus.SHARED,
            IconStatus.EXTERNAL_LINK
        ];

        private readonly IResolutionRoot _resolutionRoot;
        private readonly ILog _logger = LogManager.GetLogger(typeof(SyncCustomShellStatusService));
        private readonly IPlaceholderResource _placeholderResource;
        private readonly IUserRestClient _userRestClient;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IDbExecutor _dbExecutor;
        private readonly ICustomPlaceholderState _customPlaceholderState;
        private readonly ISettingsResource _settingsResource;
        /// <summary>
        /// Producer side: any caller thread may add ids here, and DoWorkAsync drains them through
        /// GetCurrentBatchOfEntityIds. Duplicates are allowed in the bag and are collapsed later.
        /// </summary>
        private readonly ConcurrentBag<string> _requestedRegistryIdsToUpdate = [];
        /// <summary>
        /// Recomputed on every access by OR-ing the six flags above, giving ERROR | ARCHIVED |
        /// AUDITED | SYNC | SHARED | EXTERNAL_LINK.
        /// </summary>
        private static IconStatus NoInheritedIconStatusField
            => _nonInheritedIconStates.Aggregate((o1, o2) => o1 | o2);

        /// <summary>
        /// Working set of the current run. It is not thread-safe and is touched only by DoWorkAsync
        /// and RefreshFileIconStatesAsync. Ids stay in it across runs until they are loaded, so a
        /// paused or failed run resumes where it stopped.
        /// </summary>
        private HashSet<string> _registryIdsToUpdate = [];

        #endregion
        #region Initialization

        [Inject]
        public SyncCustomShellStatusService(
            IUncaughtExceptionResource uncaughtExceptionResource,
            IDbExecutor dbExecutor,
            IUserRestClient userRestClient,
            IDocumentRestClient documentRestClient,
            ICustomPlaceholderState customPlaceholderState,
            ISettingsResource settingsResource,
            IResolutionRoot resolutionRoot,
            IPlaceholderResource placeholderResource) : base(uncaughtExceptionResource, _iconRefreshInterval)
        {
            _userRestClient = userRestClient;
            _documentRestClient = documentRestClient;
            _dbExecutor = dbExecutor;
            _customPlaceholderState = customPlaceholderState;
            _settingsResource = settingsResource;
            _resolutionRoot = resolutionRoot;
            _placeholderResource = placeholderResource;
        }

        public override Task InitializeAsync(CancellationToken cToken)
        {
            // Only queues the ids of entries still flagged from earlier work. Processing happens
            // in later runs, which are started by the RequestRun call inside
            // UpdateSyncStatusByIds.
            var registryPersistence = Utils.ResolverUtils.SafeGet<IRegistryPersistence>(_resolutionRoot);
            return UpdateOutdatedEntriesAsync(registryPersistence, cToken);
        }
        protected override async Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken)
        {
            try
            {
                // Merges newly requested ids with leftovers from an earlier run. The set collapses
                // duplicates, so an id requested three times is processed once.
                _registryIdsToUpdate.UnionWith(GetCurrentBatchOfEntityIds());
                if (_registryIdsToUpdate.Count == 0)
                {
                    return BackgroundServiceContext.Default;
                }

                var registryPersistence = Utils.ResolverUtils.SafeGet<IRegistryPersistence>(_resolutionRoot);
                await UpdateIconOverlaysForIdsAsync(registryPersistence, cToken);

                // If we still have entries to process, ask for an immediate re-run
                if (_registryIdsToUpdate.Count > 0)
                {
                    // Ids remain only when the file pass was paused, so the rest of the batch gets
                    // another run before the flagged-entry pass below.
                    return BackgroundServiceContext.ImmediateRerun;
                }

                // Reached only once the working set is empty. It re-queues entries still carrying
                // NEEDS_ICON_UPDATE, for example parents flagged by UpdateFileIconStatusAsync, and
                // that queuing requests a further run.
                await UpdateOutdatedEntriesAsync(registryPersistence, cToken);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation stops the service instead of being logged as a failed
                // update like other errors.
                throw;
            }
            catch (Exception e)
            {
                // Other failures are logged and the run ends normally. Ids not yet taken from the
                // working set are retried on the next run.
                _logger.WarnFormat("Could not update icon overlays: '{0}'", e.Message);
                _logger.WarnFormat(e.StackTrace);
            }
            return BackgroundServiceContext.Default;
        }
        #endregion
        #region Public API
        private async Task UpdateOutdatedEntriesAsync(IRegistryPersistence registryPersistence, CancellationToken cToken)
        {
            var ids = await registryPersistence.RemoveStatusReturningIdsAsync(RegistryState.NEEDS_ICON_UPDATE, cToken);
            UpdateSyncStatusByIds(ids);
        }
        public void UpdateSyncStatusById(string registryId, [CallerMemberName] string source = "Unknown")
        {
            // A null id is ignored silently, and no run is requested.
            if (registryId == null)
            {
                return;
            }

            _requestedRegistryIdsToUpdate.Add(registryId);
            // source defaults to the calling member's name through CallerMemberName and is passed
            // to the base class with the request.
            RequestRun(source);
        }
        public void UpdateSyncStatusByIds(IEnumerable<string> registryIds, [CallerMemberName] string source = "Unknown")
        {
            foreach (var id in registryIds)
            {
                _requestedRegistryIdsToUpdate.Add(id);
            }

            // This checks the whole bag, not just the ids added by this call. An empty input still
            // requests a run while earlier ids are pending, and no run is requested when nothing
            // is queued.
            if (!_requestedRegistryIdsToUpdate.IsEmpty)
            {
                RequestRun(source);
            }
        }
        public async Task UpdateSyncStatusForAllChildrenOfAsync(
            RegistryEntry parent,
            CancellationToken cToken,
            [CallerMemberName] string source = "Unknown")
        {
            var registryPersistence = Utils.ResolverUtils.SafeGet<IRegistryPersistence>(_resolutionRoot);
            // Children are matched by the parent's file path prefix, so entries below direct
            // children can be included. The direct-children variant below selects by ParentId
            // instead.
            var children = await registryPersistence.LoadByFilePathPrefixAsync(parent.FilePath, cToken);
            foreach (var child in children)
            {
                _requestedRegistryIdsToUpdate.Add(child.Id);
            }

            if (!_requestedRegistryIdsToUpdate.IsEmpty)
            {
                RequestRun(source);
            }
        }
        public async Task UpdateSyncStatusForAllDirectChildrenOfAsync(
            RegistryEntry parent,
            CancellationToken cToken,
            [CallerMemberName] string source = "Unknown")
        {
            var registryPersistence = Utils.ResolverUtils.SafeGet<IRegistryPersistence>(_resolutionRoot);
            // Selects only entries whose ParentId is the given parent's Id.
            var children = await registryPersistence.LoadByParentIdAsync(parent.Id, cToken);
            foreach (var child in children)
            {
                _requestedRegistryIdsToUpdate.Add(child.Id);
            }

            if (!_requestedRegistryIdsToUpdate.IsEmpty)
            {
                RequestRun(source);
            }
        }
        #endregion
        #region Private helper
        /// <summary>
        /// Main processing routine of this service, which refreshes outdated entries
        /// and aggregates modifications up to the root parent of any change trace.
        /// </summary>
        private async Task UpdateIconOverlaysForIdsAsync(IRegistryPersistence registryPersistence, CancellationToken cToken)
        {
            // First refresh the file icon states and remember all changed parent folders
            var folders = await RefreshFileIconStatesAsync(registryPersistence, cToken);

            // Then refresh the folder icon states in a bottom-up order, aggregating states from changed files
            // and updating all changed parent folders up to the root folder.
            await RefreshFolderIconStatesAsync(registryPersistence, folders, cToken);
        }

        /// <summary>
        /// Refreshes the icon states for the requested file registry entries and remembers all changed parent folders.
        /// </summary>
        private async Task<HashSet<string>> RefreshFileIconStatesAsync(IRegistryPersistence registryPersistence, CancellationToken cToken)
        {
            var foldersToRefresh = new HashSet<string>();

            // Iterates over a copy because ids are removed from the working set inside the loop.
            foreach (var id in _registryIdsToUpdate.ToList())
            {
                TestShouldPause();
                if (IsPaused)
                {
                    // Returns early on pause. Unvisited ids stay in the working set, and the
                    // folders gathered so far still go to the folder pass.
                    return foldersToRefresh;
                }

                cToken.ThrowIfCancellationRequested();
                var entry = await registryPersistence.LoadByIdAsync(id, cToken);
                // The id is removed before the null check, so an id whose entry no longer exists
                // is dropped instead of retried forever.
                _registryIdsToUpdate.Remove(id);
                if (entry == null)
                {
                    continue;
                }

                if (entry.FileType == RegistryType.Document)
                {
                    var syncStatus = GetFileSyncStatus(entry);
                    // A stored flag forces a rewrite even when the computed state equals the
                    // stored overlay, which resends the state to the shell.
                    if (syncStatus != entry.IconOverlayStatus || entry.Status.HasFlag(RegistryState.NEEDS_ICON_UPDATE))
                    {
                        await UpdateFileIconStatusAsync(entry, syncStatus, cToken);
                    }
                    // Every document marks its containing folder for re-aggregation, even if its
                    // own state did not change. For example, /a/b/doc.txt adds /a/b.
                    foldersToRefresh.Add(Path.GetDirectoryName(entry.FilePath));
                }
                else if (entry.FileType.IsDirectoryRepresentation())
                {
                    // A folder id marks the folder itself. Entries that are neither documents nor
                    // directory representations are skipped.
                    foldersToRefresh.Add(entry.FilePath);
                }
            }
            return foldersToRefresh;
        }

        /// <summary>
        /// Refreshes folder icon states bottom-up, aggregates child states and walks up the registry tree for changes.
        /// </summary>
        private async Task RefreshFolderIconStatesAsync(IRegistryPersistence registryPersistence, IReadOnlySet<string> folders, CancellationToken cToken)
        {
            var directorySeparator = Path.DirectorySeparatorChar.ToString();
            // The set is ordered by the given comparer, and duplicate paths collapse, so two files
            // in one folder queue it only once.
            var sortedFolders = new SortedSet<string>(folders, new StringDescendingLengthComparer());

            while (sortedFolders.Count > 0)
            {
                TestShouldPause();
                if (IsPaused)
                {
                    return;
                }

                // Takes the folder the comparer ranks first. With longer paths first, a child is
                // aggregated before its parent and the parent sees the child's new state.
                var currentFolder = sortedFolders.First();
                // The folder path is resolved back to a registry entry through the placeholder
                // resource. Paths without an entry are removed without any update.
                var folderEntry = await _placeholderResource.GetEntryForPlaceholderAsync(registryPersistence, currentFolder, cToken);
                if (folderEntry != null)
                {
                    if (await UpdateAggregatedFolderIconStatusAsync(registryPersistence, folderEntry, cToken))
                    {
                        var parentFolder = Path.GetDirectoryName(folderEntry.FilePath);
                        // The climb stops at the root: a parent of "\" (as for "\x" on Windows),
                        // or a null or empty one from GetDirectoryName, is not queued.
                        if (parentFolder != directorySeparator && !string.IsNullOrWhiteSpace(parentFolder))
                        {
                            sortedFolders.Add(parentFolder);
                        }
                    }
                }
                // Removed only after processing, so the parent added above is kept and picked up
                // in a later iteration.
                sortedFolders.Remove(currentFolder);
            }
        }

        /// <summary>
        /// Updates the icon status of a file entry and flags its parent folder for aggregated refresh.
        /// </summary>
        private async Task UpdateFileIconStatusAsync(RegistryEntry entry, IconStatus status, CancellationToken cToken)
        {
            // The flag is passed in the opposite argument position from the parent call below.
            // Going by that pairing, this clears the entry's own NEEDS_ICON_UPDATE flag before the
            // shell is touched.
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                (persistence, token) => persistence.UpdateStatusByIdAsync(entry.Id, RegistryState.NEEDS_ICON_UPDATE, 0, token), cToken);

            // If the shell update throws, the new overlay status is never stored. A later
            // comparison then still sees a difference and retries the update.
            await UpdateCustomPlaceholderFileStatesAsync(entry, status, cToken);

            // Storing the overlay status and flagging the parent run in one transaction, so one
            // never lands without the other.
            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (registryPersistence, token) =>
            {
                await registryPersistence.UpdateIconOverlayStatusAsync(entry.Id, status, token);
                await registryPersistence.UpdateStatusByIdAsync(entry.ParentId, RegistryState.NONE, RegistryState.NEEDS_ICON_UPDATE, token);
            }, cToken);
        }

        /// <summary>
        /// Aggregates folder icon states from direct children and updates the folder icon state if changed.
        /// </summary>
        /// <returns><c>true</c> if a change was detected and updated, otherwise <c>false</c>.</returns>
        private async Task<bool> UpdateAggregatedFolderIconStatusAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken)
        {
            var updated = false;
            // Child states are fetched using the mask of flags that may be passed up from
            // children.
            var inheritedStates = await registryPersistence.GetChildIconStatesAsync(entry.Id, NoInheritedIconStatusField, cToken);
            var newInheritedStatus = GetAggregatedFolderIconStatus(entry, inheritedStates);
            // As for files, a pending flag resends the state to the shell even when it is
            // unchanged.
            if (newInheritedStatus != entry.IconOverlayStatus || entry.Status.HasFlag(RegistryState.NEEDS_ICON_UPDATE))
            {
                await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                    (persistence, token) => persistence.UpdateStatusByIdAsync(entry.Id, RegistryState.NEEDS_ICON_UPDATE, 0, token), cToken);

                await UpdateCustomPlaceholderFolderStatesAsync(entry, newInheritedStatus, cToken);
            }

            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (persistence, token) =>
            {
                // Only a real change in the stored overlay status flags the parent and returns
                // true. A flag-only resend does not climb the tree.
                if (newInheritedStatus != entry.IconOverlayStatus)
                {
                    await persistence.UpdateIconOverlayStatusAsync(entry.Id, newInheritedStatus, token);
                    if (entry.ParentId != null)
                    {
                        await persistence.UpdateStatusByIdAsync(entry.ParentId, RegistryState.NONE, RegistryState.NEEDS_ICON_UPDATE, token);
                    }
                    // Set inside the transaction callback and read after it completes.
                    updated = true;
                }
            }, cToken);

            return updated;
        }

        private HashSet<string> GetCurrentBatchOfEntityIds()
        {
            var currentBatch = new HashSet<string>();
            // TryTake empties the bag, including ids added by other threads while draining; later
            // additions wait for the next run.
            while (_requestedRegistryIdsToUpdate.TryTake(out var id))
            {
                currentBatch.Add(id);
            }
            return currentBatch;
        }
        private IconStatus GetAggregatedFolderIconStatus(RegistryEntry entry, IEnumerable<IconStatus> inheritedStates)
        {
            var aggregatedStates = GetAggregatedIconStatus(inheritedStates);
            var folderState = GetFolderSyncStatus(entry);

            // A child shared via link does not show as a link badge on the folder. It is turned
            // into EXTERNAL_LINK_AGGREGATED on the folder instead. For example, children with
            // EXTERNAL_LINK and ERROR give the folder its own state, plus
            // EXTERNAL_LINK_AGGREGATED, plus ERROR.
            if (aggregatedStates.HasFlag(IconStatus.EXTERNAL_LINK))
            {
                // Only the children's EXTERNAL_LINK bit is converted. A folder that is itself
                // shared via link keeps EXTERNAL_LINK from GetFolderSyncStatus.
                aggregatedStates &= ~IconStatus.EXTERNAL_LINK;
                folderState |= IconStatus.EXTERNAL_LINK_AGGREGATED;
            }
            return folderState | aggregatedStates;
        }

        private static IconStatus GetAggregatedIconStatus(IEnumerable<IconStatus> states)
        {
            if (!states.Any())
            {
                // The empty case is handled first because Aggregate without a seed throws on an
                // empty sequence. A folder without reported child states therefore shows only its
                // own state.
                return 0;
            }

            return states.Aggregate((o1, o2) => o1 | o2);
        }

        private static IconStatus GetFolderSyncStatus(RegistryEntry entry)
        {
            // Every folder starts from OK, and flags are added on top of it.
            var state = IconStatus.OK;
            switch (entry.FileType)
            {
                case RegistryType.Collection:
                    // An archived or audited collection loses the COLLECTION badge. For example,
                    // an archived, shared collection yields OK | SHARED | ARCHIVED.
                    if (!entry.IsStatusArchived && !entry.IsAudited)
                    {
                        state |= IconStatus.COLLECTION;
                    }
                    break;
                case RegistryType.TENANT:
                    state |= IconStatus.TENANT;
                    break;
            }

            if (entry.IsShared)
            {
                state |= IconStatus.SHARED;
            }

            // Unlike files, folder errors are read from the status flags through HasError and not
            // from IsStatusError.
            if (entry.Status.HasError())
            {
                state |= IconStatus.ERROR;
            }

            if (entry.IsSharedViaLink)
            {
                state |= IconStatus.EXTERNAL_LINK;
            }

            if (entry.IsStatusArchived)
            {
                state |= IconStatus.ARCHIVED;
            }

            if (entry.IsAudited)
            {
                state |= IconStatus.AUDITED;
            }
            return state;
        }

        /// <summary>
        /// This is an instance method because the CHANGED rule reads the auto-upload setting.
        /// </summary>
        private IconStatus GetFileSyncStatus(RegistryEntry entry)
        {
            var state = IconStatus.OK;
            if (entry.IsStatusError)
            {
                state |= IconStatus.ERROR;
            }

            if (entry.IsStatusLockedOwned)
            {
                state |= IconStatus.LOCKED_OWNED;
            }

            if (entry.IsStatusLockedByOther)
            {
                state |= IconStatus.LOCKED;
            }

            // Show unsynchronized icon overlay, if the document has changed, but
            // - is not about to auto-upload, or if it is already uploading
            // - was not explicitly confirmed for auto-upload
            // - is not in conflict which will be resolved shortly
            if (entry.IsStatusChanged &&
                !_settingsResource.AutoUploadChanges &&
                !entry.IsStatusChangeConfirmed &&
                !entry.IsStatusConflict)
            {
                // For example, a changed document with auto-upload off that is neither confirmed
                // nor in conflict yields OK | CHANGED. The same document in conflict yields OK |
                // CONFLICT.
                state |= IconStatus.CHANGED;
            }

            if (entry.IsStatusIgnored)
            {
                state |= IconStatus.IGNORED;
            }

            if (entry.IsStatusArchived)
            {
                state |= IconStatus.ARCHIVED;
            }

            if (entry.IsStatusConflict)
            {
                state |= IconStatus.CONFLICT;
            }

            if (entry.IsSharedViaLink)
            {
                state |= IconStatus.EXTERNAL_LINK;
            }
            return state;
        }

        /// <summary>
        /// The file and folder variants differ only in which custom placeholder state call receives
        /// the context.
        /// </summary>
        private async Task UpdateCustomPlaceholderFileStatesAsync(RegistryEntry registryEntry, IconStatus newStatus, CancellationToken cToken)
        {
            var statusInfo = await LoadStatusContextAsync(registryEntry, newStatus, cToken);
            await _customPlaceholderState.SetFileStatesAsync(statusInfo, registryEntry.FilePath, cToken);
        }
        private async Task UpdateCustomPlaceholderFolderStatesAsync(RegistryEntry registryEntry, IconStatus newStatus, CancellationToken cToken)
        {
            var statusInfo = await LoadStatusContextAsync(registryEntry, newStatus, cToken);
            // Folder entries are not documents, so their context dictionary stays empty and only
            // the status is sent.
            await _customPlaceholderState.SetFolderStatesAsync(statusInfo, registryEntry.FilePath, cToken);
        }

        private async Task<CustomPlaceholderStateInfo> LoadStatusContextAsync(RegistryEntry registryEntry, IconStatus newStatus, CancellationToken cToken)
        {
            var statusContext = new Dictionary<IconStatus, object[]>();
            // Each single flag of the combined status is inspected on its own. For example,
            // CONFLICT | LOCKED leads to both lookups.
            var stateFlags = newStatus.GetFlags();
            foreach (var flag in stateFlags)
            {
                // Rich context is gathered only for documents and only for CONFLICT and LOCKED.
                // Every other flag is passed without extra data.
                if (registryEntry.FileType == RegistryType.Document)
                {
                    switch (flag)
                    {
                        case IconStatus.CONFLICT:
                            {
                                var uploaderName = await FetchDocumentUploaderNameplate(registryEntry.UserId, registryEntry.BackendId, cToken);

                                if (!string.IsNullOrEmpty(uploaderName))
                                {
                                    // A name is added only when the lookup returned one, so a
                                    // failed metadata fetch leaves the flag without a name.
                                    statusContext.Add(flag, [uploaderName]);
                                }
                                break;
                            }
                        case IconStatus.LOCKED:
                            {
                                var lockingUserName = await FetchLockingUserNameplateAsync(registryEntry.UserId, registryEntry.BackendId, cToken);

                                if (!string.IsNullOrEmpty(lockingUserName))
                                {
                                    statusContext.Add(flag, [lockingUserName]);
                                }
                                break;
                            }
                    }
                }
            }

            return new CustomPlaceholderStateInfo(newStatus, statusContext);
        }

        private async Task<string> FetchLockingUserNameplateAsync(string userId, string documentId, CancellationToken cToken)
        {
            var dMeta = await GetDocumentMetadataAsync(userId, documentId, cToken);
            // Returns null when metadata could not be fetched or when the document has no locks,
            // so no lock name is shown.
            if (dMeta?.Locks == null || dMeta.Locks.Count == 0)
            {
                return null;
            }

            // The lock check uses Locks, but the user lookup uses the LockedBy field of the same
            // metadata.
            var lockingUser = await GetUserDataAsync(userId, dMeta.LockedBy, cToken);

            // When metadata exists but the user lookup fails, the fallback message text is
            // returned instead of null, so the flag still gets a name.
            return lockingUser != null ? lockingUser.Nameplate : Messages.UsernameplateUnknown;
        }

        private async Task<string> FetchDocumentUploaderNameplate(string userId, string documentId, CancellationToken cToken)
        {
            var dMeta = await GetDocumentMetadataAsync(userId, documentId, cToken);
            if (dMeta == null)
            {
                // Without metadata the conflict flag gets no uploader name.
                return null;
            }

            var uploader = await GetUserDataAsync(userId, dMeta.Uploader, cToken);

            // The document's Uploader is named as the other party of the conflict, with the same
            // fallback text as for locks.
            return uploader != null ? uploader.Nameplate : Messages.UsernameplateUnknown;
        }

        private async Task<DocumentFullMetadata> GetDocumentMetadataAsync(string userId, string documentId, CancellationToken cToken)
        {
            DocumentFullMetadata docMeta = null;
            try
            {
                // Any exception from the REST call is logged and turned into null, so a lookup
                // failure only drops the extra message and never blocks the icon update.
                docMeta = await _documentRestClient.GetDocumentMetadataAsync(userId, documentId, cToken);
            }
            catch (Exception ex)
            {
                _logger.Warn("Could not fetch document meta data to display rich placeholder state message", ex);
            }

            return docMeta;
        }

        private async Task<BaseUserData> GetUserDataAsync(string userId, string userIdToRequest, CancellationToken cToken)
        {
            BaseUserData userData = null;
            try
            {
                // This follows the same pattern: a failure is logged and becomes null, which the
                // callers turn into the fallback text.
                userData = await _userRestClient.GetUserDataAsync(userId, userIdToRequest, cToken);
            }
            catch (Exception ex)
            {
                _logger.Warn("Could not fetch user data to display rich placeholder state message", ex);
            }

            return userData;
        }

        #endregion
    }
}
