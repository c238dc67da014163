/*
 * Applies a user's choice of which locations (tenants, collections, folders) are hidden from local
 * sync, and keeps the stored hidden-location paths current when a hidden folder moves remotely.
 * ApplyVisibilityChangesAsync flattens a tree of LocationStateChange into HiddenLocationEntry
 * records and asks for confirmation if pinned content would be lost. It then does all further work
 * inside a suspended service run: locations being hidden are removed locally and purged from the
 * registry, the hidden-state table is rewritten, and newly shown locations are synchronized below
 * their nearest ready ancestor. A stored path is the slash-joined chain of ancestor backend ids,
 * starting with the tenant id, and GetAncestorIds splits it back. RefreshFolderAsync reads a
 * folder's current path from the backend and rewrites the hidden entries at or below it, or drops
 * them if the folder is gone.
 */
using TorneTor.CloudFileSystem;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Localization.Features.Resource;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource.Collections;
using TorneTor.Resource.Folders;
using TorneTor.Resource.Suspension;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Activity;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using log4net;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Location
{
    /// <summary>
    /// Holds only injected collaborators and a static logger, so no state is carried from one call
    /// to the next.
    /// </summary>
    public class HiddenLocationResource : IHiddenLocationResource
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(HiddenLocationResource));

        /// <summary>
        /// Most registry and hidden-state reads and writes go through this executor: InvokeAsync
        /// returns a value, ExecuteAsync runs a command, and TransactionalAsync groups several
        /// calls into one transaction.
        /// </summary>
        private readonly IDbExecutor _dbExecutor;
        private readonly IServiceSuspensionResource _serviceSuspensionResource;
        private readonly ILocationDeletionResource _locationDeletionResource;
        private readonly ICollectionSyncResource _collectionSyncResource;
        private readonly IFolderSyncResource _folderSyncResource;
        private readonly IFolderRestClient _folderRestClient;
        /// <summary>
        /// Used only by the purge methods, which open their own read-write connection rather than
        /// going through the executor.
        /// </summary>
        private readonly IDbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Resolves a fresh IRegistryPersistence for each purge so that it can be bound to that
        /// purge's own connection.
        /// </summary>
        private readonly Ninject.Syntax.IResolutionRoot _resolutionRoot;
        /// <summary>
        /// Used to reset pins and enable on-demand population on the tenant's local placeholder,
        /// when the tenant path is a placeholder.
        /// </summary>
        private readonly IPlaceholderUtils _placeholderUtils;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        /// <summary>
        /// Used only to refuse hiding when a name-conflict partner that would have to be renamed
        /// has a locked child entry.
        /// </summary>
        private readonly IFileSystemLockResource _fileSystemLockResource;

        [Ninject.Inject]
        public HiddenLocationResource(IDbExecutor dbExecutor, IServiceSuspensionResource serviceSuspensionResource, ILocationDeletionResource locationDeletionResource,
            ICollectionSyncResource collectionSyncResource, IFolderSyncResource folderSyncResource, IFolderRestClient folderRestClient, IDbConnectionFactory dbConnectionFactory,
            Ninject.Syntax.IResolutionRoot resolutionRoot, IPlaceholderUtils placeholderUtils, IRegistryPersistenceResource registryPersistenceResource,
            IFileSystemLockResource fileSystemLockResource)
        {
            _dbExecutor = dbExecutor;
            _serviceSuspensionResource = serviceSuspensionResource;
            _locationDeletionResource = locationDeletionResource;
            _collectionSyncResource = collectionSyncResource;
            _folderSyncResource = folderSyncResource;
            _folderRestClient = folderRestClient;
            _dbConnectionFactory = dbConnectionFactory;
            _resolutionRoot = resolutionRoot;
            _placeholderUtils = placeholderUtils;
            _registryPersistenceResource = registryPersistenceResource;
            _fileSystemLockResource = fileSystemLockResource;
        }

        /// <summary>
        /// Returns true when nothing effective changed or the suspended run succeeded, and false
        /// when the user declines or the run ends with any other result. The steps inside the run
        /// are ordered so that each one reads state before a later step changes it.
        /// </summary>
        public async Task<bool> ApplyVisibilityChangesAsync(IReadOnlyList<LocationStateChange> locationStateChanges, CancellationToken cToken)
        {
            IReadOnlyList<HiddenLocationEntry> effectiveChanges = ConvertToLocationEntryList(locationStateChanges);
            // An empty change list skips confirmation, the progress window and suspension
            // altogether.
            if (effectiveChanges.Count == 0) return true;

            // Declining the pinned-content question aborts before anything is changed.
            if (!await ConfirmRemovalOfPinnedLocationsAsync(effectiveChanges, cToken))
                return false;

            using ProgressBeacon progressBeacon = Notifications.ShowProgressWindow?.Invoke(HiddenLocationResourceMessages.ApplyVisibilitiesProgressTitle, HiddenLocationResourceMessages.ApplyVisibilitiesProgressMessage, 0, 100);
            progressBeacon?.Indeterminate(null, true);
            using CancellationTokenSource progressAndOperationSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, progressBeacon?.Token ?? CancellationToken.None);
            SuspensionResult result = await _serviceSuspensionResource.RunSuspendedAsync(ActivityStatus.SELECTIVE_SYNC, async token =>
            {
                // Determine the locations becoming visible first, before their hidden descendants are cleared below.
                HiddenLocationEntry[] toShow = await GetEntriesToShowAsync(effectiveChanges, token);
                // Holds only the hidden entries themselves; unlike toShow, no descendants are
                // added here.
                HiddenLocationEntry[] toHide = [.. effectiveChanges.Where(o => o.IsHidden)];
                // Must run before ClearObsoleteHiddenStateAsync, which removes the tenant ids of
                // shown paths from the hidden state and would make IsLocationHiddenAsync return
                // false for them.
                IReadOnlyList<RegistryEntry> tenantsBecomingVisible = await GetHiddenTenantsBecomingVisibleAsync(toShow, token);

                // Remove locally newly hidden locations
                if (!await RemoveNewlyHiddenLocationsAsync(toHide, progressBeacon, token)) return false;

                // Clearing comes before persisting, so RemoveDescendantsAsync on the changed ids
                // cannot delete hidden records that were just added for them.
                await ClearObsoleteHiddenStateAsync(effectiveChanges, token);
                await PersistNewlyHiddenAsync(toHide, token);
                // Tenants becoming visible lose their pins before their content is recreated.
                await ResetTenantPinsAsync(tenantsBecomingVisible, token);

                // Runs before tenant repopulation is requested: once a tenant carries
                // OnDemandPopulation, IsParentReadyForChildren rejects it, and shown locations
                // could no longer attach directly to it.
                await AddNewlyVisibleLocationsAsync(toShow, token);
                await RequestTenantRepopulationAsync(tenantsBecomingVisible, token);
                return true;
            }, progressAndOperationSource.Token);

            // Only some failure results raise a dialog; see NotifyIfVisibilityChangeFailure.
            NotifyIfVisibilityChangeFailure(result);
            return result == SuspensionResult.SUCCESS;
        }

        /// <summary>
        /// Returns true without asking when no location being hidden holds pinned content.
        /// </summary>
        private async Task<bool> ConfirmRemovalOfPinnedLocationsAsync(IReadOnlyList<HiddenLocationEntry> effectiveChanges, CancellationToken cToken)
        {
            if (!await IsAnyLocationToHidePinnedAsync(effectiveChanges, cToken)) return true;

            QuestionDialogResult result = Notifications.ShowQuestionWindow?.Invoke(HiddenLocationResourceMessages.QuestionPinnedLocationsTitle,
                HiddenLocationResourceMessages.QuestionPinnedLocationsMessage, HiddenLocationResourceMessages.QuestionPinnedLocationsDescription, false, null, false);
            // A missing question handler or a null dialog result counts as confirmation.
            return result?.UserConfirmed ?? true;
        }

        /// <summary>
        /// Checks only entries being hidden, and stops at the first match. An entry counts if its
        /// registry row is pinned, pinning, or has a descendant that is pinned or pinning; entries
        /// with no registry row are ignored.
        /// </summary>
        private async Task<bool> IsAnyLocationToHidePinnedAsync(IReadOnlyList<HiddenLocationEntry> effectiveChanges, CancellationToken cToken)
        {
            foreach (HiddenLocationEntry change in effectiveChanges.Where(o => o.IsHidden))
            {
                cToken.ThrowIfCancellationRequested();
                RegistryEntry entry = await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadFirstByBackendIdAsync(change.BackendId, token), cToken);
                if (entry != null && (entry.IsPinned || entry.IsPinning || await HasPinnedDescendantAsync(entry, cToken))) return true;
            }
            return false;
        }

        /// <summary>
        /// Descendants are found by the entry's FilePath; the two flags are combined, so a child
        /// carrying either one matches.
        /// </summary>
        private Task<bool> HasPinnedDescendantAsync(RegistryEntry entry, CancellationToken cToken)
                   => _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.HasAnyChildWithStatusAsync(entry.FilePath, RegistryStatus.Pinned | RegistryStatus.PinInProgress, token), cToken);

        /// <summary>
        /// For example, a shown folder with path "/T/C" contributes "T", and a shown tenant "T"
        /// with an empty path contributes itself. A non-tenant with an empty path yields null and
        /// is dropped. Only tenants still marked hidden and present in the registry are returned.
        /// </summary>
        private async Task<IReadOnlyList<RegistryEntry>> GetHiddenTenantsBecomingVisibleAsync(IReadOnlyList<HiddenLocationEntry> toShow, CancellationToken cToken)
        {
            // Collect the currently hidden tenants of the locations becoming visible, both tenants stating the
            // change themselves and tenants at the root of a shown location's path.
            string[] changedTenantIds = [.. toShow.Select(o => o.LocationType == RegistryType.TENANT
                                      ? o.BackendId : GetAncestorIds(o.Path).FirstOrDefault()).Where(o => o != null).Distinct()];

            List<RegistryEntry> tenantEntries = [];
            foreach (string tenantId in changedTenantIds)
            {
                cToken.ThrowIfCancellationRequested();
                if (await _dbExecutor.InvokeAsync((IHiddenLocationPersistence p, CancellationToken token) => p.IsLocationHiddenAsync(tenantId, token), cToken))
                {
                    RegistryEntry tenantEntry = await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadFirstByBackendIdAsync(tenantId, token), cToken);
                    if (tenantEntry != null) tenantEntries.Add(tenantEntry);
                }
            }
            return tenantEntries;
        }

        /// <summary>
        /// Used both for tenants becoming visible and for tenants being hidden. The placeholder is
        /// touched only when the full path is a placeholder, but the registry status is updated in
        /// every case.
        /// </summary>
        private async Task ResetTenantPinsAsync(IEnumerable<RegistryEntry> tenantEntries, CancellationToken cToken)
        {
            foreach (RegistryEntry tenantEntry in tenantEntries)
            {
                string fullPath = DataPathUtils.GetFullPath(tenantEntry);
                if (_placeholderUtils.IsPlaceholder(fullPath))
                    _placeholderUtils.ResetPlaceholderPin(_placeholderUtils.FromPath(fullPath));
                // Clears both PinInProgress and Pinned, leaving the other status flags as they are.
                await _dbExecutor.ExecuteAsync((IRegistryPersistence p, CancellationToken token) => p.UpdateStatusByIdAsync(tenantEntry.Id, (RegistryStatus.PinInProgress | RegistryStatus.Pinned), RegistryStatus.NONE, token), cToken);
            }
        }

        /// <summary>
        /// Used only for tenants becoming visible. The placeholder call depends on the path being a
        /// placeholder, while the status update always runs.
        /// </summary>
        private async Task RequestTenantRepopulationAsync(IEnumerable<RegistryEntry> tenantEntries, CancellationToken cToken)
        {
            foreach (RegistryEntry tenantEntry in tenantEntries)
            {
                string fullPath = DataPathUtils.GetFullPath(tenantEntry);
                if (_placeholderUtils.IsPlaceholder(fullPath))
                    _placeholderUtils.EnablePlaceholderOnDemandPopulation(_placeholderUtils.FromPath(fullPath));
                // Clears Populated and sets OnDemandPopulation, so the tenant is filled again on
                // demand and ancestor lookups skip it until then.
                await _dbExecutor.ExecuteAsync((IRegistryPersistence p, CancellationToken token) => p.UpdateStatusByIdAsync(tenantEntry.Id, RegistryStatus.Populated, RegistryStatus.OnDemandPopulation, token), cToken);
            }
        }

        /// <summary>
        /// Prepare and generic failures show a warning, a resume failure shows an error, and
        /// ERROR_OPERATION, SUCCESS and any other value show nothing.
        /// </summary>
        private void NotifyIfVisibilityChangeFailure(SuspensionResult result)
        {
            switch (result)
            {
                case SuspensionResult.ERROR_PREPARE:
                    Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.WARNING, HiddenLocationResourceMessages.NotificationPreparationsFailedTitle, HiddenLocationResourceMessages.NotificationPreparationsFailedMessage, false, null, false);
                    break;
                case SuspensionResult.ERROR_RESUME:
                    Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.ERROR, HiddenLocationResourceMessages.NotificationConclusionFailedTitle, HiddenLocationResourceMessages.NotificationConclusionFailedMessage, false, null, false);
                    break;
                case SuspensionResult.ERROR_GENERIC:
                    Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.WARNING, HiddenLocationResourceMessages.NotificationGenericFailedTitle, HiddenLocationResourceMessages.NotificationGenericFailedMessage, false, null, false);
                    break;
                case SuspensionResult.ERROR_OPERATION:
                default:
                    break;
            }
        }

        /// <summary>
        /// Must run before ClearObsoleteHiddenStateAsync, which deletes these descendant records.
        /// The result lists the shown entries followed by their stored hidden descendants, with no
        /// duplicate removal.
        /// </summary>
        private async Task<HiddenLocationEntry[]> GetEntriesToShowAsync(IReadOnlyList<HiddenLocationEntry> effectiveChanges, CancellationToken cToken)
        {
            HiddenLocationEntry[] toShow = [.. effectiveChanges.Where(o => !o.IsHidden)];
            if (toShow.Length == 0) return [];

            // Include the hidden descendants of locations becoming visible.
            IReadOnlyList<HiddenLocationEntry> descendants = await _dbExecutor.InvokeAsync((IHiddenLocationPersistence p, CancellationToken token) => p.GetDescendantsAsync(toShow.Select(o => o.BackendId), token), cToken);
            return [.. toShow, .. descendants];
        }

        /// <summary>
        /// Does nothing when neither the folder nor anything below it is in the hidden state.
        /// </summary>
        public async Task RefreshFolderAsync(string userId, string folderBackendId, CancellationToken cToken)
        {
            IReadOnlyList<HiddenLocationEntry> hiddenFolders = [.. await _dbExecutor.InvokeAsync((IHiddenLocationPersistence p, CancellationToken token) => p.GetDescendantsAndSelfAsync(folderBackendId, token), cToken)];
            if (hiddenFolders.Count == 0)
                return;

            await ReconcileMovedFolderAncestryAsync(userId, folderBackendId, hiddenFolders, cToken);
        }

        /// <summary>
        /// For example, if moved folder F now lies under tenant T, collection C and folder A, its
        /// new path is "/T/C/A". A hidden descendant G stored as "/T/C/X/F" becomes "/T/C/A/F", and
        /// entries whose path does not contain F keep their path.
        /// </summary>
        private async Task ReconcileMovedFolderAncestryAsync(string userId, string movedFolderBackendId, IReadOnlyList<HiddenLocationEntry> hiddenFolders, CancellationToken cToken)
        {
            // Check if moved folder still exists
            string movedFolderPath = await GetFolderPathFromBackendAsync(userId, movedFolderBackendId, cToken);
            // A null path results either from a missing tenant for the user or from the folder
            // being absent remotely, and both cases lead to removing the hidden subtree.
            if (movedFolderPath == null)
            {
                // The moved folder is deleted, remove it and its descendants from hidden folders
                _logger.Debug($"Removing hidden entry for folder '{movedFolderBackendId}' because it no longer exists remotely.");
                await _dbExecutor.ExecuteAsync((IHiddenLocationPersistence p, CancellationToken token) => p.RemoveWithDescendantsAsync(movedFolderBackendId, token), cToken);
                return;
            }
            // The moved folder's path lists only its ancestors, matching how Collect stores paths,
            // so these segments exclude the folder itself.
            string[] movedFolderAncestors = [.. GetAncestorIds(movedFolderPath)];

            // Rewrite all hidden folders with the new moved folder ancestors
            foreach (HiddenLocationEntry hiddenFolder in hiddenFolders)
            {
                cToken.ThrowIfCancellationRequested();
                string updatedPath = BuildReparentedPath(movedFolderBackendId, movedFolderPath, movedFolderAncestors, hiddenFolder);
                // Unchanged paths cause no database write.
                if (updatedPath == hiddenFolder.Path)
                    continue;

                _logger.Debug($"Reconciling ancestry of hidden folder '{hiddenFolder.BackendId}' from '{hiddenFolder.Path}' to '{updatedPath}'.");
                await _dbExecutor.ExecuteAsync((IHiddenLocationPersistence p, CancellationToken token) => p.UpdatePathAsync(hiddenFolder.BackendId, updatedPath, token), cToken);
            }
        }

        /// <summary>
        /// Returns null when the user has no tenant in the registry or the backend reports the
        /// folder as not found; any other exception from the REST call propagates to the caller.
        /// </summary>
        private async Task<string> GetFolderPathFromBackendAsync(string userId, string folderId, CancellationToken cToken)
        {
            RegistryEntry tenant = await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadTenantForUserAsync(userId, token), cToken);
            if (tenant == null)
            {
                _logger.Warn($"Cannot reconcile hidden folder ancestries for user '{userId}'. No tenant exists in the registry.");
                return null;
            }

            try
            {
                // Path is an optional field and has to be requested explicitly for
                // BuildHiddenFolderPath to have ancestor ids.
                Folder movedFolder = await _folderRestClient.GetFolderAsync(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.Path), cToken);
                return BuildHiddenFolderPath(tenant.BackendId, movedFolder);
            }
            catch (NotFoundException)
            {
                _logger.Debug($"Skipping ancestry reconciliation for folder '{folderId}'. It no longer exists remotely.");
                return null;
            }
        }

        /// <summary>
        /// The moved folder itself simply takes the new path; a descendant keeps its path segments
        /// from the moved folder downward and has everything above them replaced.
        /// </summary>
        private static string BuildReparentedPath(string movedFolderBackendId, string movedFolderPath, string[] movedFolderAncestors, HiddenLocationEntry hiddenFolder)
        {
            // Recreate the complete hidden path context by using the new hidden path and appending children if necessary.
            if (hiddenFolder.BackendId == movedFolderBackendId)
                return movedFolderPath;

            // Find the index of the moved folder in the hidden folder path and re-attach it to the updated context path.
            string[] hiddenFolderAncestors = [.. GetAncestorIds(hiddenFolder.Path)];
            // Matches on whole segments, so a moved id never matches inside another id.
            int index = Array.IndexOf(hiddenFolderAncestors, movedFolderBackendId);
            if (index < 0)
                return hiddenFolder.Path;

            // Skip(index) starts with the moved folder's id, which the new ancestor list does not
            // contain, so that id appears exactly once.
            IEnumerable<string> updatedSegments = [.. movedFolderAncestors, .. hiddenFolderAncestors.Skip(index)];
            return $"/{string.Join("/", updatedSegments)}";
        }

        /// <summary>
        /// For example, tenant "T", collection "C" and folder path ["A","B"] give "/T/C/A/B". A
        /// null or empty collection, or one equal to "none", is left out, as is a null folder path.
        /// </summary>
        private static string BuildHiddenFolderPath(string tenantBackendId, Folder folder)
        {
            List<string> segments = [tenantBackendId];
            if (!string.IsNullOrEmpty(folder.Collection) && folder.Collection != "none")
                segments.Add(folder.Collection);
            if (folder.Path != null)
                segments.AddRange(folder.Path);

            return $"/{string.Join("/", segments)}";
        }

        /// <summary>
        /// For example, showing folder F with path "/T/C" removes T, C and F from the hidden state.
        /// Every changed location, shown or hidden, also loses its stored hidden descendants. Both
        /// deletions run in one transaction, and an empty list skips its call.
        /// </summary>
        private Task ClearObsoleteHiddenStateAsync(IReadOnlyList<HiddenLocationEntry> effectiveChanges, CancellationToken cToken)
        {
            // Remove obsolete hidden descendants as well as ancestors and the changed locations themselves from the hidden state.
            string[] idsToRemoveFromHidden = [.. effectiveChanges.Where(o => !o.IsHidden).SelectMany(o => GetAncestorIds(o.Path).Append(o.BackendId)).Distinct()];
            string[] allChangedIds = [.. effectiveChanges.Select(o => o.BackendId)];
            return _dbExecutor.TransactionalAsync(async (IHiddenLocationPersistence p, CancellationToken token) =>
            {
                if (allChangedIds.Length > 0) await p.RemoveDescendantsAsync(allChangedIds, token);
                if (idsToRemoveFromHidden.Length > 0) await p.RemoveHiddenAsync(idsToRemoveFromHidden, token);
            }, cToken);
        }

        /// <summary>
        /// An empty list skips the database call; otherwise all entries are added in a single call.
        /// </summary>
        private Task PersistNewlyHiddenAsync(IReadOnlyList<HiddenLocationEntry> toHide, CancellationToken cToken)
            => toHide.Count == 0 ? Task.CompletedTask : _dbExecutor.ExecuteAsync((IHiddenLocationPersistence p, CancellationToken token) => p.AddHiddenAsync(toHide, token), cToken);

        /// <summary>
        /// Validates the menu-entry <c>checked</c> state semantics:
        ///   * <c>null</c>  – not selected by the user → out of scope.
        ///   * <c>false</c> – hide.
        ///   * <c>true</c>  – show,  only if <c>WasChanged</c>.
        /// Also reconstructs the path from ancestor component ids.
        /// </summary>
        public IReadOnlyList<HiddenLocationEntry> ConvertToLocationEntryList(IReadOnlyList<LocationStateChange> locationStateChanges)
        {
            List<HiddenLocationEntry> entries = [];
            foreach (LocationStateChange change in locationStateChanges)
            {
                // Each root starts with no ancestors, so root entries get an empty path rather
                // than "/".
                Collect(change, [], entries);
            }
            return entries;
        }

        /// <summary>
        /// Walks the tree depth-first, and each entry's path is the chain of its ancestors' ids.
        /// For example, an unchecked tenant T yields a hidden entry with an empty path; its checked
        /// and changed child folder then yields a shown entry with path "/T". A hidden or shown
        /// non-tenant ends the walk for its subtree, while unchanged or unselected nodes only pass
        /// their id down to their children.
        /// </summary>
        private void Collect(LocationStateChange change, IReadOnlyList<string> ancestors, List<HiddenLocationEntry> entries)
        {
            // An unchecked location is hidden, a location checked by the user is shown.
            bool isHide = change.IsChecked == false;
            // A checked location that was not changed is neither hidden nor shown, and only its
            // children are examined.
            bool isShow = change.IsChecked == true && change.WasChanged;
            if (isHide || isShow)
            {
                string path = ancestors.Count == 0 ? string.Empty : $"/{string.Join("/", ancestors)}";
                // IsHidden is always the opposite of isShow, so here it equals isHide.
                entries.Add(new HiddenLocationEntry(change.UserId, change.Id, change.Type, change.Name, path) { IsHidden = !isShow });
                // A changed location covers its subtree. Only tenants go on with their children.
                if (change.Type != RegistryType.TENANT)
                    return;
            }

            // Check current location children.
            IReadOnlyList<string> ancestorsOfChildren = [.. ancestors, change.Id];
            foreach (LocationStateChange child in change.Children)
            {
                Collect(child, ancestorsOfChildren, entries);
            }
        }

        /// <summary>
        /// Returning false makes the suspended run stop before the hidden state or the registry is
        /// changed. Local deletion comes first; registry purging happens only after it succeeds.
        /// </summary>
        private async Task<bool> RemoveNewlyHiddenLocationsAsync(IReadOnlyList<HiddenLocationEntry> toHide, ProgressBeacon progressBeacon, CancellationToken cToken)
        {
            if (toHide.Count == 0) return true;

            // Lookup registry entries of newly hidden locations.
            List<RegistryEntry> entriesToRemove = await GetEntriesToRemoveAsync(toHide, cToken);

            // Tenants are handled apart from the locations below them.
            RegistryEntry[] entriesWithoutTenants = [.. entriesToRemove.Where(o => o.FileType != RegistryType.TENANT)];
            RegistryEntry[] tenantEntries = [.. entriesToRemove.Where(o => o.FileType == RegistryType.TENANT)];
            if (entriesWithoutTenants.Length == 0)
            {
                // Hidden tenants do not need attention because their content is not available locally anyway. Reset only their placeholder pin.
                await ResetTenantPinsAsync(tenantEntries, cToken);
                return true;
            }

            // Non-tenant entries whose user also has a tenant being hidden are not checked for
            // locked partners; only the remaining ones are.
            HashSet<string> tenantEntryUserIds = [.. tenantEntries.Select(o => o.UserId)];
            RegistryEntry[] parentlessLocations = [.. entriesWithoutTenants.Where(o => !tenantEntryUserIds.Contains(o.UserId))];

            // Removing a location may require its name conflict partner to be renamed. If such a partner is locked,
            // refuse hiding and inform the user.
            if (await IsAnyConflictPartnerLockedAsync(parentlessLocations, cToken))
            {
                Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.WARNING, LocationDeletionResourceMessages.NotificationErrorFilesInUseTitle, LocationDeletionResourceMessages.NotificationErrorFilesInUseMessage, false, null, false);
                return false;
            }

            // If the local removal fails, we stop here. The registry entries of the not removed locations must not
            // be removed, to keep the file system and the registry consistent.
            if (!await _locationDeletionResource.DeleteLocationsAsync(entriesWithoutTenants, progressBeacon, false, cToken))
            {
                _logger.Warn($"Local removal of newly hidden locations did not complete. Keeping their registry entries to stay consistent with the file system.");
                return false;
            }

            // From now on every step must not be canceled.
            // Reset the placeholder pins of the hidden tenants.
            await ResetTenantPinsAsync(tenantEntries, CancellationToken.None);

            // Entries below a hidden tenant are purged together with the tenant.
            if (tenantEntryUserIds.Count > 0)
                entriesToRemove.RemoveAll(o => o.FileType != RegistryType.TENANT && tenantEntryUserIds.Contains(o.UserId));

            await ClearRegistrySubtreesAsync(entriesToRemove, progressBeacon, CancellationToken.None);
            // Runs after the purge. Only non-tenant entries that remain in the list are processed,
            // and failures are logged per entry.
            await DeUniquifyConflictPartnersAsync(entriesToRemove, CancellationToken.None);
            return true;
        }

        /// <summary>
        /// Keeps the input order. Locations without a registry row are logged and skipped, so the
        /// result can be shorter than the input.
        /// </summary>
        private async Task<List<RegistryEntry>> GetEntriesToRemoveAsync(IReadOnlyList<HiddenLocationEntry> toHide, CancellationToken cToken)
        {
            List<RegistryEntry> entriesToRemove = [];
            foreach (HiddenLocationEntry change in toHide)
            {
                cToken.ThrowIfCancellationRequested();
                RegistryEntry entry = await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadFirstByBackendIdAsync(change.BackendId, token), cToken);
                if (entry == null)
                {
                    _logger.Debug($"Skipping removal of now-hidden location '{change.BackendId}'. It does not exist in the registry.");
                    continue;
                }
                entriesToRemove.Add(entry);
            }
            return entriesToRemove;
        }

        /// <summary>
        /// Stops at the first locked partner and logs only that one, so one locked partner is
        /// enough to refuse the whole hide.
        /// </summary>
        private async Task<bool> IsAnyConflictPartnerLockedAsync(IReadOnlyList<RegistryEntry> entriesToHide, CancellationToken cToken)
        {
            foreach (RegistryEntry entry in entriesToHide)
            {
                RegistryEntry nameConflictingSibling = await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => _registryPersistenceResource.FindNameConflictingSiblingEntryAsync(p, entry, token), cToken);
                if (nameConflictingSibling != null && _fileSystemLockResource.IsAnyChildEntryLockedForMoveOrRename(nameConflictingSibling))
                {
                    _logger.Warn($"Cannot hide {entry.LogName}. Its name conflict partner {nameConflictingSibling.LogName} has to be renamed but is locked.");
                    return true;
                }
            }
            return false;
        }

        private async Task DeUniquifyConflictPartnersAsync(IReadOnlyList<RegistryEntry> removedEntries, CancellationToken cToken)
        {
            foreach (RegistryEntry entry in removedEntries.Where(o => o.FileType != RegistryType.TENANT))
                await DeUniquifyConflictPartnerAsync(entry, cToken);
        }

        /// <summary>
        /// Looks up and renames the sibling in one transaction. Any failure, including
        /// cancellation, is logged and swallowed so that the remaining entries are still processed.
        /// </summary>
        private async Task DeUniquifyConflictPartnerAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                await _dbExecutor.TransactionalAsync(async (IRegistryPersistence p, CancellationToken token) =>
                {
                    RegistryEntry nameConflictingSibling = await _registryPersistenceResource.FindNameConflictingSiblingEntryAsync(p, entry, token);
                    if (nameConflictingSibling != null)
                        await _registryPersistenceResource.DeUniquifyEntryAsync(p, nameConflictingSibling, token);
                }, cToken);
            }
            catch (Exception ex)
            {
                _logger.Warn($"The sibling of hidden entry {entry.LogName} keeps its unique naming suffix.", ex);
            }
        }

        /// <summary>
        /// Each entry is purged on its own connection, and one failed purge does not stop the
        /// others.
        /// </summary>
        private async Task ClearRegistrySubtreesAsync(IReadOnlyList<RegistryEntry> removedEntries, ProgressBeacon progressBeacon, CancellationToken cToken)
        {
            progressBeacon?.Indeterminate(HiddenLocationResourceMessages.RemovingRegistryDataProgressMessage, false);

            foreach (RegistryEntry entry in removedEntries)
            {
                if (entry.FileType == RegistryType.TENANT)
                    await PurgeTenantEntryChildrenAsync(entry, cToken);
                else await PurgeEntryChildrenAsync(entry, cToken);
            }
        }

        private async Task PurgeTenantEntryChildrenAsync(RegistryEntry tenantEntry, CancellationToken cToken)
        {
            try
            {
                // Each purge uses its own connection, and the persistence instance is bound to it
                // so the delete runs on that connection; the connection is disposed when the try
                // block ends.
                await using SqliteConnection connection = await _dbConnectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, null, true, false);
                IRegistryPersistence persistence = _resolutionRoot.SafeGet<IRegistryPersistence>();
                persistence.ApplySharedConnection(connection);
                // Deletes all registry rows of the tenant's user except the tenant row itself.
                await persistence.DeleteForUserExcludingTenantAsync(tenantEntry.UserId, cToken);
            }
            catch (Exception ex)
            {
                // Errors, including cancellation, are logged and not rethrown, so the caller
                // continues with the next entry.
                _logger.Warn($"Failed to delete tenant {tenantEntry.LogName} child entries", ex);
            }
        }

        private async Task PurgeEntryChildrenAsync(RegistryEntry locationEntry, CancellationToken cToken)
        {
            try
            {
                await using SqliteConnection connection = await _dbConnectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, null, true, false);
                IRegistryPersistence persistence = _resolutionRoot.SafeGet<IRegistryPersistence>();
                persistence.ApplySharedConnection(connection);
                // Removes the rows whose file path starts with the location's path.
                await persistence.DeleteByPrefixAsync(locationEntry.FilePath, cToken);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to delete entry {locationEntry.LogName} children", ex);
            }
        }

        /// <summary>
        /// A failure on one location is logged and the rest still proceed, while cancellation is
        /// rethrown and ends the loop.
        /// </summary>
        private async Task AddNewlyVisibleLocationsAsync(IReadOnlyList<HiddenLocationEntry> toShow, CancellationToken cToken)
        {
            if (toShow.Count == 0) return;

            foreach (HiddenLocationEntry change in toShow)
            {
                cToken.ThrowIfCancellationRequested();
                try
                {
                    await AddNewlyVisibleLocationAsync(change, cToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Failed to create now-visible location '{change.BackendId}'. Continuing with remaining locations.", ex);
                }
            }
        }

        private async Task AddNewlyVisibleLocationAsync(HiddenLocationEntry change, CancellationToken cToken)
        {
            // Tenants are skipped here because RequestTenantRepopulationAsync handles them later.
            if (change.LocationType == RegistryType.TENANT)
            {
                // Tenants becoming visible are repopulated on demand instead of being created here.
                return;
            }

            // The ancestor chain is embedded in the persisted path.
            string[] ancestorIds = [.. GetAncestorIds(change.Path)];
            // A non-tenant with an empty path has no tenant to attach to and is skipped.
            if (ancestorIds.Length == 0)
            {
                _logger.Warn($"Cannot determine an ancestor chain for now-visible location '{change.BackendId}'. Skipping its creation.");
                return;
            }

            // A location that already has a registry entry needs no creation.
            RegistryEntry existingChild = await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadFirstByBackendIdAsync(change.BackendId, token), cToken);
            if (existingChild != null)
            {
                _logger.Debug($"Entry {existingChild.LogName} already exists. Doing nothing.");
                return;
            }

            // Find the nearest ancestor ready to receive children and the location below it to synchronize.
            FindParentBoundaryResult boundaryResult = await FindFirstAvailableParentAsync(change.UserId, ancestorIds, change.BackendId, cToken);
            if (boundaryResult.ParentEntry == null)
            {
                _logger.Debug($"Skipping creation of now-visible location '{change.BackendId}'. No populated ancestor exists to attach it to.");
                return;
            }

            // The type is known only if the location to synchronize is the shown location itself.
            // A boundary above the target is an intermediate ancestor whose type is not known
            // here.
            RegistryType? knownChildType = boundaryResult.BoundaryBackendId == change.BackendId ? change.LocationType : null;
            await MaterializeChildAsync(change.UserId, boundaryResult, knownChildType, cToken);
        }

        /// <summary>
        /// Both members are null when no ancestor is ready; otherwise BoundaryBackendId names the
        /// child to synchronize directly below ParentEntry.
        /// </summary>
        private readonly struct FindParentBoundaryResult(RegistryEntry parentEntry, string boundaryBackendId)
        {
            public RegistryEntry ParentEntry { get; } = parentEntry;
            public string BoundaryBackendId { get; } = boundaryBackendId;
        }

        /// <summary>
        /// Walks from the direct parent toward the tenant. For example, with ancestors [T, C, A]
        /// and target F: if A exists and is ready the boundary is F; if A is missing but C is ready
        /// the boundary is A; if none qualifies both members are null.
        /// </summary>
        private async Task<FindParentBoundaryResult> FindFirstAvailableParentAsync(string userId, string[] ancestorIds, string targetBackendId, CancellationToken cToken)
        {
            // Walk up the ancestor chain until an existing ancestor is found that is not pending repopulation.
            for (int i = ancestorIds.Length - 1; i >= 0; i--)
            {
                // Only index 0 is loaded as the user's tenant, and the id stored at that position
                // is not compared with it.
                RegistryEntry entryCandidate = await LoadAncestorEntryAsync(userId, ancestorIds[i], i == 0, cToken);
                if (IsParentReadyForChildren(entryCandidate))
                {
                    // The location to synchronize is the next one down the chain, or the target itself below the last ancestor.
                    string boundaryBackendId = i == ancestorIds.Length - 1 ? targetBackendId : ancestorIds[i + 1];
                    return new FindParentBoundaryResult(entryCandidate, boundaryBackendId);
                }
            }
            return new FindParentBoundaryResult(null, null);
        }

        private async Task<RegistryEntry> LoadAncestorEntryAsync(string userId, string ancestorBackendId, bool isTenantLevel, CancellationToken cToken)
        {
            // The first path segment is the tenant.
            if (isTenantLevel)
                return await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadTenantForUserAsync(userId, token), cToken);

            // Find persisted entry of existing ancestors. The look-up must cover collections.
            RegistryEntry entry = await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadFolderByIdAsync(ancestorBackendId, token), cToken);
            // Tries the folder lookup first and falls back to the collection lookup; the result is
            // null if neither finds the id.
            return entry ?? await _dbExecutor.InvokeAsync((IRegistryPersistence p, CancellationToken token) => p.LoadCollectionByBackendIdAsync(ancestorBackendId, token), cToken);
        }

        /// <summary>
        /// Below a folder or collection the child is always synced as a folder. Below a tenant, a
        /// known Folder or Collection type picks the matching sync. An unknown type tries
        /// collection sync first and falls back to folder sync only when that returns null.
        /// </summary>
        private async Task MaterializeChildAsync(string userId, FindParentBoundaryResult boundaryResult, RegistryType? knownChildType, CancellationToken cToken)
        {
            RegistryEntry parentEntry = boundaryResult.ParentEntry;
            string childBackendId = boundaryResult.BoundaryBackendId;

            // Below a folder or collection the child is a folder.
            if (parentEntry.FileType != RegistryType.TENANT)
            {
                await _folderSyncResource.SyncFolderAsync(userId, childBackendId, parentEntry.Id, cToken);
                return;
            }

            switch (knownChildType)
            {
                // Only Folder and Collection are handled here; a null or any other type falls
                // through to the probing below.
                case RegistryType.Folder:
                    await _folderSyncResource.SyncFolderAsync(userId, childBackendId, parentEntry.Id, cToken);
                    return;
                case RegistryType.Collection:
                    await _collectionSyncResource.SyncCollectionAsync(userId, childBackendId, cToken);
                    return;
            }

            // An unknown child type is tried as a collection first, then as a folder.
            if (await _collectionSyncResource.SyncCollectionAsync(userId, childBackendId, cToken) is null)
                await _folderSyncResource.SyncFolderAsync(userId, childBackendId, parentEntry.Id, cToken);
        }

        /// <summary>
        /// A missing entry or one flagged for on-demand population cannot take children, so the
        /// walk moves up one more level.
        /// </summary>
        private static bool IsParentReadyForChildren(RegistryEntry parentEntry)
            => parentEntry != null && !parentEntry.Status.HasFlag(RegistryStatus.OnDemandPopulation);

        /// <summary>
        /// For example, "/T/C" gives ["T", "C"]; empty segments, such as the one before the leading
        /// slash, are dropped, and a null or empty path gives an empty sequence.
        /// </summary>
        private static IEnumerable<string> GetAncestorIds(string path)
        {
            if (string.IsNullOrEmpty(path)) return [];
            return path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
