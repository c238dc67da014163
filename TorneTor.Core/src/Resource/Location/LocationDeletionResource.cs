/*
 * Deletes one or more sync location directories while keeping local work that was never synced.
 * DeleteLocationsAsync wraps each registry entry in a LocationDeletion, scans its directory for
 * files that are unknown to the registry or locally changed, and, unless silent, asks the user
 * before going on. It then renames every existing location directory to its obsolete path in one
 * call, hides it and reverts its placeholder. After that it moves the un-synced files from the
 * renamed directory to the tenant's Lost+Found folder and finally deletes the renamed directories.
 * Only a declined question or a failed preparation returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Util;
using TorneTor.Localization.Features.Resource;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Utils;
using log4net;
using Vanara.Extensions;

namespace TorneTor.Resource.Location
{
    public class LocationDeletionResource : ILocationDeletionResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(LocationDeletionResource));

        private readonly IPlaceholderResource _placeholderResource;
        private readonly ILostFoundResource _lostFoundResource;
        private readonly IFileUtils _fileUtils;
        private readonly IPlaceholderUtils _placeholderUtils;
        private readonly IDbExecutor _dbExecutor;

        public LocationDeletionResource(IPlaceholderResource placeholderResource, ILostFoundResource lostFoundResource, IFileUtils fileUtils, IPlaceholderUtils placeholderUtils, IDbExecutor dbExecutor)
        {
            _dbExecutor = dbExecutor;
            _fileUtils = fileUtils;
            _lostFoundResource = lostFoundResource;
            _placeholderResource = placeholderResource;
            _placeholderUtils = placeholderUtils;
        }
        /// <summary>
        /// progressBeacon may be null. Returns false without touching the disk when the user
        /// declines or when preparation fails. Once preparation succeeds the result is always true,
        /// whatever the later moves and deletes do.
        /// </summary>
        public async Task<bool> DeleteLocationsAsync(RegistryEntry[] locationEntries, ProgressBeacon progressBeacon, bool silent, CancellationToken cToken)
        {
            var deletionWrappers = GetDeletionWrappers(locationEntries);

            progressBeacon?.Indeterminate(LocationDeletionResourceMessages.ProgressMessageScanningUnsynced);
            await GetLocationUnSyncedChanges(deletionWrappers, cToken);

            if (!silent && deletionWrappers.Any(o => o.HasUnSyncedChanges)) // if not silent, ask for confirmation
            {
                var result = Notifications.ShowQuestionWindow?.Invoke(
                    LocationDeletionResourceMessages.QuestionOrphanedTitle,
                    LocationDeletionResourceMessages.QuestionOrphanedMessage,
                    string.Format(LocationDeletionResourceMessages.QuestionOrphanedDescription, "Lost+Found"),
                    true,
                    LocationDeletionResourceMessages.QuestionOrphanedStateChangeLabel);
                
                // Only an explicit false stops here. If no question handler is registered, result
                // is null and the deletion goes ahead.
                if (result?.UserConfirmed == false)
                {
                    return false;
                }
            }

            progressBeacon?.Indeterminate(LocationDeletionResourceMessages.ProgressMessageCheckingLocks);
            // Preparation renames the directories, so it must come before the move below, which
            // reads files from the renamed paths.
            if (!await PrepareAllDirectoriesDeletion(deletionWrappers, cToken))
            {
                if (!silent)
                {
                    Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.WARNING, LocationDeletionResourceMessages.NotificationErrorFilesInUseTitle,
                        LocationDeletionResourceMessages.NotificationErrorFilesInUseMessage);
                }

                return false;
            }

            progressBeacon?.Indeterminate(LocationDeletionResourceMessages.ProgressMessageDeletingDirectories, false);
            _logger.Debug($"Deleting {deletionWrappers.Length} sync location directories.");
            // Runs with CancellationToken.None, so once directories are renamed the caller's token
            // no longer cancels the moves and deletes.
            await MoveChangedFilesToLostAndFoundAsync(deletionWrappers, CancellationToken.None);
            TryDeleteAllDirectories(deletionWrappers);

            return true;
        }

        /// <summary>
        /// Builds one wrapper per entry, in the same order as the input array.
        /// </summary>
        private LocationDeletion[] GetDeletionWrappers(RegistryEntry[] locationEntries)
        {
            var deletionWrappers = new LocationDeletion[locationEntries.Length];
            for (var i = 0; i < locationEntries.Length; i++)
            {
                deletionWrappers[i] = CreateDeletion(locationEntries[i]);
            }
            return deletionWrappers;
        }

        /// <summary>
        /// The existence check decides whether the wrapper gets a rename entry; a location absent
        /// on disk is only scanned, and is never renamed or deleted.
        /// </summary>
        private LocationDeletion CreateDeletion(RegistryEntry locationEntry)
        {
            return new LocationDeletion(locationEntry, DataPathUtils.GetFullPath(locationEntry), _fileUtils.Exists(locationEntry));
        }

        private async Task GetLocationUnSyncedChanges(IEnumerable<LocationDeletion> deletionRequest, CancellationToken cToken)
        {
            foreach (var deletion in deletionRequest)
            {
                cToken.ThrowIfCancellationRequested();
                var unSyncedChanges = await ScanForUnSyncedChangesFilePaths(deletion.FullLocationPath, cToken);
                // Locations without findings get no call, so their HasUnSyncedChanges stays false.
                if (unSyncedChanges.Count != 0)
                {
                    deletion.AddUnSyncedChanges(unSyncedChanges);
                }
            }
        }

        private async Task MoveChangedFilesToLostAndFoundAsync(IEnumerable<LocationDeletion> deletionRequests, CancellationToken cToken)
        {
            foreach (var deletion in deletionRequests)
            {
                // The tenant name is looked up once per location, even when that location has no
                // un-synced files.
                var tenantName = await GetTenantNameForEntryAsync(deletion.LocationEntry, cToken);

                foreach (var changedFilePath in deletion.GetUnSyncedChangesFromIntermediateDirectory())
                {
                    try
                    {
                        // A failed move is logged and the next file is tried, so one locked file
                        // does not stop the rest.
                        await _lostFoundResource.MoveFileToLostFoundFolderAsync(changedFilePath, tenantName, cToken);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn($"Failed to move document '{Obfuscator.Path(changedFilePath)}' to lost and found", e);
                    }
                }
            }
        }

        private async Task<string> GetTenantNameForEntryAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // A tenant entry names itself; any other entry resolves its tenant through the user id
            // stored on the entry.
            if (entry.FileType == Model.Registry.RegistryType.TENANT)
            {
                return entry.DisplayName;
            }
            var tenant = await _dbExecutor.InvokeAsync<ITenantPersistence, TorneTor.Persistence.Tenant.Tenant>((o, token) => o.LoadByUserIdAsync(entry.UserId, token), cToken);
            return tenant.CleanName();
        }

        /// <summary>
        /// Public, so it can be used outside a deletion, and returns an empty list for a missing
        /// directory. A file counts as un-synced when the registry has no entry for it or the entry
        /// reports a local change. Dehydrated unpinned placeholders, excluded placeholders and
        /// ignored paths are skipped before any registry lookup.
        /// </summary>
        public async Task<List<string>> ScanForUnSyncedChangesFilePaths(string directoryPath, CancellationToken cToken)
        {
            _logger.Debug($"Scanning '{Obfuscator.Path(directoryPath)}' for not synced changes.");

            var orphanedFileChanges = new List<string>();
            if (!_fileUtils.DirectoryExists(directoryPath))
            {
                return orphanedFileChanges;
            }

            var allFiles = _fileUtils.EnumerateFiles(directoryPath);
            foreach (var file in allFiles)
            {
                cToken.ThrowIfCancellationRequested();

                // In case we don't need to scan the file at all, we can skip it
                if (_placeholderUtils.IsPlaceholder(file))
                {
                    // && binds tighter than ||, so the skip applies to a placeholder that is both
                    // dehydrated and unpinned, or to any excluded placeholder even when hydrated.
                    var placeholder = _placeholderUtils.FromPath(file);
                    /// Note: this condition will skip all files which are not relevant for local changes
                    if (!placeholder.IsHydrated && placeholder.IsNotPinned || placeholder.IsExcluded)
                    {
                        continue;
                    }
                }

                /// Note: ignored paths are not scanned
                if (file.IsIgnored())
                {
                    continue;
                }

                // Only non-placeholder files and hydrated or pinned placeholders reach this
                // lookup.
                var entry = await _placeholderResource.GetEntryForPlaceholderAsync(file, cToken);

                // Note: Even though both if-statements cover very similar conditions we desire the different log outputs
                if (entry == null) // Every folder/file not known to our database is considered not registered and needs to be registered
                {
                    _logger.Debug($"No entry found for file or directory '{Obfuscator.Path(file)}'. Treating it as un-synced.");
                    orphanedFileChanges.Add(file);
                    continue;
                }

                // An entry without a local change is treated as synced and left out of the result.
                if (entry.IsLocalChange)
                {
                    _logger.Debug($"File or directory '{Obfuscator.Path(file)}' (ChangeType: {string.Join(",", entry.ChangeType.GetFlags())}, Status: {string.Join(",", entry.Status.GetFlags())}, Checksum: {entry.Checksum}) was changed. Treating it as un-synced.");
                    orphanedFileChanges.Add(file);
                }
            }

            return orphanedFileChanges;
        }

        /// <summary>
        /// Returns false on any exception, including cancellation, so the caller reports files in
        /// use.
        /// </summary>
        private async Task<bool> PrepareAllDirectoriesDeletion(IEnumerable<LocationDeletion> deletionRequests, CancellationToken cToken)
        {
            try
            {
                _logger.Debug($"Preparing directory deletion for {deletionRequests.Count()} location(s).");

                // Merges every location's rename map so that all renames go through a single call;
                // locations absent on disk add nothing.
                var allRenamedDirectories = deletionRequests.SelectMany(o => o.DirectoryRenames).ToDictionary();
                await _fileUtils.RenameDirectoriesAtomicallyAsync(allRenamedDirectories, cToken);
                
                // Hiding and reverting act on the new paths and are best effort: their failures
                // are logged in the helpers and do not fail preparation.
                foreach (var directory in allRenamedDirectories.Values)
                {
                    TryHideDirectory(directory);
                    TryRevertDirectory(directory);
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Error while preparing location directories for deletion", e);
                return false;
            }

            return true;
        }

        private void TryDeleteAllDirectories(IEnumerable<LocationDeletion> deletionRequests)
        {
            try
            {
                _logger.Debug($"Deleting directories for {deletionRequests.Count()} location(s).");

                // Deletes the rename targets rather than the original paths, since the directories
                // were moved there during preparation.
                var directories = deletionRequests.SelectMany(o => o.DirectoryRenames.Values);
                foreach (var directory in directories)
                {
                    TryDeleteDirectory(directory);
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Error while deleting location directories", e);
            }
        }

        private void TryDeleteDirectory(string path)
        {
            try
            {
                // Uses no cancellation token, matching the non-cancellable tail of
                // DeleteLocationsAsync.
                _fileUtils.AutoDeleteDirectory(path, CancellationToken.None);
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to delete directory", e);
            }
        }

        private void TryHideDirectory(string directory)
        {
            try
            {
                _fileUtils.HideDirectory(directory);
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to hide directory for deletion", e);
            }
        }

        private void TryRevertDirectory(string directory)
        {
            try
            {
                // Turns the placeholder directory back into a regular directory before deletion; a
                // failure is only logged.
                _placeholderUtils.RevertDirectoryPlaceholder(directory);
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to revert directory to a regular directory for deletion", e);
            }
        }
    }
}
