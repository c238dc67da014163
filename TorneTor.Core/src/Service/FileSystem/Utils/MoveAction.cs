/*
 * Applies a file-system move or rename to the sync registry. MoveAsync wraps DoMoveAsync, which
 * loads the source entry and, for a tenant or a top-level shared folder, moves the item on disk
 * back instead. Otherwise DoMoveAsync runs one transactional call that validates the move and does
 * one of two things: it re-parents and renames the entry, or it merges the entry into one already
 * at the destination. The same call also handles sync side effects and clears a sibling's conflict
 * suffix. After that call returns, shell sync status and placeholder integrity are refreshed for
 * the old parent and the resulting entry. A DeniedActionOperationException raised in that flow
 * makes the item on disk be moved back.
 */
using TorneTor.CloudFileSystem;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.FileSystem.Exceptions;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Service.Transfer;
using TorneTor.Utils;
using log4net;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.FileSystem.Utils {
    /// <summary>
    /// Holds only readonly injected services and no mutable instance state.
    /// </summary>
    public class MoveAction : IMoveAction {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MoveAction));

        /// <summary>
        /// Bit mask that GetMergedStatusOnReplacement ANDs with the source status when the replaced
        /// target has a different BackendId. Only source status bits inside the mask reach the
        /// target.
        /// </summary>
        private const RegistryStatus STATUS_TO_MIGRATE_ON_UNRELATED_FILE_REPLACEMENT = (RegistryStatus)135168;

        /// <summary>
        /// Counterpart mask, used when source and target share the same BackendId.
        /// </summary>
        private const RegistryStatus STATUS_TO_MIGRATE_ON_RELATED_FILE_REPLACEMENT = (RegistryStatus)1184864;

        private readonly IFileTransferService _fileTransferService;

        private readonly ISyncCustomShellStatusService _syncStatusResource;

        /// <summary>
        /// Supplies the transactional call that DoMoveAsync runs its registry and file-transfer
        /// changes in.
        /// </summary>
        private readonly IDbExecutor _dbExecutor;

        private readonly ISyncResource _syncUtils;

        private readonly IRegistryPersistenceResource _registryPersistenceResource;

        private readonly IValidationResource _validationResource;
        
        private readonly IRegistryPersistence _registryPersistence;

        private readonly IPlaceholderResource _placeholderResource;

        private readonly IDirectoryPinResource _directoryPinResource;

        /// <summary>
        /// Performs the disk moves used when reverting a rename and when relocating an item whose
        /// name was made unique.
        /// </summary>
        private readonly IFileUtils _fileUtils;

        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;

        public MoveAction(IFileTransferService fileTransferService, ISyncCustomShellStatusService syncStatusResource, IDbExecutor dbExecutor, ISyncResource syncUtils, IRegistryPersistenceResource registryPersistenceResource, IValidationResource validationResource, IRegistryPersistence registryPersistence, IPlaceholderResource placeholderResource, IDirectoryPinResource directoryPinResource, IFileUtils fileUtils, IPlaceholderIntegrityResource placeholderIntegrityResource) {
            _fileTransferService = fileTransferService;
            _syncStatusResource = syncStatusResource;
            _dbExecutor = dbExecutor;
            _syncUtils = syncUtils;
            _registryPersistenceResource = registryPersistenceResource;
            _validationResource = validationResource;
            _registryPersistence = registryPersistence;
            _placeholderResource = placeholderResource;
            _directoryPinResource = directoryPinResource;
            _fileUtils = fileUtils;
            _placeholderIntegrityResource = placeholderIntegrityResource;
        }

        /// <summary>
        /// FileSystemOperationException and any other non-temporary exception are logged and
        /// swallowed, so the caller sees completion. TemporaryException is rethrown so it reaches
        /// the caller. A FileSystemOperationException logs only its message; any other exception
        /// logs the whole exception.
        /// </summary>
        public async Task MoveAsync(string srcPath, string dstPath, bool replace, CancellationToken cToken) {
            try {
                await DoMoveAsync(srcPath, dstPath, replace, cToken);
            }
            catch (FileSystemOperationException ex) {
                _logger.ErrorFormat("Cannot move from '{0}' -> '{1}': {2}", Obfuscator.Path(srcPath), Obfuscator.Path(dstPath), ex.Message);
            }
            catch (TemporaryException) {
                throw;
            }
            catch (Exception ex) {
                _logger.ErrorFormat("Something went wrong while moving file from '{0}' -> '{1}': {2}", Obfuscator.Path(srcPath), Obfuscator.Path(dstPath), ex);
            }
        }

        /// <summary>
        /// Both paths are converted to internal relative form for registry lookups, while the raw
        /// paths are kept for disk operations and the equality check. previousParentId and newEntry
        /// are set inside the transaction lambda and read after it, so they stay null when the
        /// lambda returns early for a suffix-only change.
        /// </summary>
        private async Task DoMoveAsync(string srcPath, string dstPath, bool replace, CancellationToken cToken) {
            string? previousParentId = null;
            RegistryEntry? newEntry = null;
            RegistryEntry? movedEntry = null;

            string srcPathCleaned = DataPathUtils.GetInternalRelativePath(srcPath);
            string dstPathCleaned = DataPathUtils.GetInternalRelativePath(dstPath);

            try {
                // A missing source throws FileSystemOperationException, which is not caught here.
                // movedEntry therefore stays null and no revert takes place.
                movedEntry = await LoadEntryOrNotFoundExceptionAsync(_registryPersistence, srcPathCleaned, cToken);

                // Check for rename/move on top-shared folder which is not allowed
                if (await IsTopLevelSharedFolder(_registryPersistence, movedEntry, cToken)) {
                    _logger.Warn($"Renaming top-level shared folder is not allowed for {movedEntry.LogName}. Reverting rename.");
                    // No registry write has happened yet, so only the item on disk is moved back.
                    await RevertRenameOrMoveBeforeRegistryChangesAsync(movedEntry, dstPath, cToken);
                    return;
                }

                // Revert rename of tenant
                if (movedEntry.FileType == RegistryType.TENANT) {
                    _logger.Warn($"Renaming tenants is not allowed for {movedEntry.LogName}. Reverting rename.");
                    await RevertRenameOrMoveBeforeRegistryChangesAsync(movedEntry, dstPath, cToken);
                    return;
                }

                // Ordinal comparison of the raw paths, so a rename that changes only letter case
                // is not equal here and proceeds.
                if (srcPath == dstPath) {
                    _logger.Warn($"Ignoring move of {movedEntry.LogName} to same location.");
                    return;
                }

                // An exception thrown inside the lambda leaves DoMoveAsync, either into the
                // DeniedActionOperationException catch below or up to MoveAsync.
                await _dbExecutor.TransactionalAsync<IRegistryPersistence, IFileTransferPersistence>(async (registryPersistence, fileTransferPersistence, token) => {
                    // If we only change the unique conflict suffix then this comes from our own conflict handling which we do not want to implement, so return instead
                    if (await DetectAndHandleOnlyConflictSuffixChangeAsync(registryPersistence, dstPathCleaned, srcPathCleaned, movedEntry, token)) {
                        _logger.Warn($"Ignoring rename of {movedEntry.LogName} to {Obfuscator.Path(dstPathCleaned)} as the user changed a unique conflict suffix which is still required. Will reapply.");
                        return;
                    }

                    // Looks up a sibling that is in a naming conflict with movedEntry. It is
                    // de-uniquified only after the move has been written.
                    RegistryEntry? entryToDeUniquify = await _registryPersistenceResource.FindNameConflictingSiblingEntryAsync(registryPersistence, movedEntry, token);

                    // A locked conflict partner aborts the whole move with TemporaryException,
                    // which MoveAsync rethrows instead of logging.
                    if (TestFileLock.IsEntryLockedForMoveOrRename(entryToDeUniquify)) {
                        throw new TemporaryException($"Move or rename of file would resolve a name conflict of conflict partner {entryToDeUniquify!.LogName} but we cannot rename the file as it is currently locked");
                    }

                    var targetEntry = await registryPersistence.LoadByFilePathAsync(dstPathCleaned, token);
                    // Called before any registry write in this lambda.
                    _validationResource.ValidateMove(movedEntry, targetEntry, srcPath, dstPath, replace);

                    // Move may trigger conflict de-uniqueify for both src and dst entry.
                    // Hence, we must store information about previous location before move operation.
                    previousParentId = movedEntry.ParentId;

                    // Returns the target entry when a different entry is replaced, otherwise the
                    // updated movedEntry.
                    newEntry = await MoveOrReplaceAsync(registryPersistence, srcPath, dstPath, movedEntry, targetEntry, token);
                    // Must follow MoveOrReplaceAsync, because UpdateSyncStatusAsync reads the
                    // entry's already updated FilePath to decide synced-path handling.
                    await HandleMoveSideEffectsAsync(registryPersistence, fileTransferPersistence, srcPathCleaned, dstPathCleaned, previousParentId, newEntry, token);

                    // Runs after the moved entry has been written to the registry.
                    if (entryToDeUniquify is not null) {
                        await _registryPersistenceResource.DeUniquifyEntryAsync(registryPersistence, entryToDeUniquify, token);
                    }
                }, cToken);

                // Refreshes the old parent's shell status. The value is still null when the lambda
                // returned early.
                if (previousParentId is not null) {
                    _syncStatusResource.UpdateSyncStatusById(previousParentId);
                }

                // ExistsInFileSystem gates both the status refresh and the integrity check, so a
                // replaced target absent from disk gets neither.
                if (newEntry is not null && newEntry.ExistsInFileSystem) {
                    _syncStatusResource.UpdateSyncStatusById(newEntry.Id);

                    // Check for integrity on OS leven even if destination and target have
                    // same parent. Somehow, OS change parent to empty after a same parent move
                    // without sending event. This causes orphan situation.
                    await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(newEntry, cToken);
                }
            }
            catch (DeniedActionOperationException ex) {
                // The rename wording is chosen only for RENAME_SHARED_FOLDER; every other denied
                // action is logged as a move.
                _logger.ErrorFormat(DeniedAction.RENAME_SHARED_FOLDER.Equals(ex.DeniedAction) ? "Cannot rename '{0}' -> '{1}': {2}" : "Cannot move from '{0}' -> '{1}': {2}", Obfuscator.Path(srcPath), Obfuscator.Path(dstPath), ex.Message);

                // movedEntry is null only when the exception came before loading finished.
                // Otherwise the item on disk is moved back through
                // RevertRenameOrMoveBeforeRegistryChangesAsync.
                if (movedEntry is not null) {
                    await RevertRenameOrMoveBeforeRegistryChangesAsync(movedEntry, dstPath, cToken);
                }
            }
        }

        /// <summary>
        /// Returns true only when the entry already has a naming conflict and the new path differs
        /// from the old one just in its conflict suffix. In that case the unique name is reapplied
        /// at dstPathCleaned and the caller skips the move.
        /// </summary>
        private async Task<bool> DetectAndHandleOnlyConflictSuffixChangeAsync(IRegistryPersistence registryPersistence, string dstPathCleaned, string srcPathCleaned, RegistryEntry movedEntry, CancellationToken cToken) {
            if(!movedEntry.IsNamingConflict) {
                return false;
            }

            if (!NameResolverUtils.DetectNewPathIsOnlyChangedConflictSuffix(dstPathCleaned, movedEntry.FileName, srcPathCleaned)) {
                return false;
            }

            await _registryPersistenceResource.UniquifySingleEntryAsync(registryPersistence, movedEntry, dstPathCleaned, cToken);
            return true;
        }

        /// <summary>
        /// Never returns null: a missing entry becomes a FileSystemOperationException with
        /// STATUS_NOT_FOUND.
        /// </summary>
        private async Task<RegistryEntry?> LoadEntryOrNotFoundExceptionAsync(IRegistryPersistence p, string srcPath, CancellationToken cToken) {
            var entry = await p.LoadByFilePathAsync(srcPath, cToken);

            if (entry is null) {
                throw new FileSystemOperationException($"Source path '{Obfuscator.Path(srcPath)}' could not be found in the registry.", Vanara.PInvoke.NTStatus.STATUS_NOT_FOUND);
            }

            return entry;
        }

        /// <summary>
        /// Non-folder entries return false without a query. For a folder, the result is true
        /// whenever the lookup for the entry's UserId and BackendId returns a non-null value.
        /// </summary>
        private async Task<bool> IsTopLevelSharedFolder(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken) {
            if(entry.FileType != RegistryType.Folder) {
                return false;
            }

            return (await registryPersistence.GetTopLevelSharedFoldersForUserAndBackendIdAsync(entry.UserId, entry.BackendId, cToken)) is not null;
        }

        /// <summary>
        /// A target found at the destination that has the same Id as the moved entry is handled as
        /// a plain move, not a replacement.
        /// </summary>
        private async Task<RegistryEntry> MoveOrReplaceAsync(IRegistryPersistence registryPersistence, string srcPath, string dstPath, RegistryEntry movedEntry, RegistryEntry? targetEntry, CancellationToken cToken) {
            if (targetEntry is not null && targetEntry.Id != movedEntry.Id) {
                _logger.Debug($"Target entry {targetEntry.LogName} found. Will replace.");
                return await ReplaceEntryAsync(registryPersistence, movedEntry, targetEntry, cToken);
            } 
            else {
                return await MoveEntryAsync(registryPersistence, srcPath, dstPath, movedEntry, cToken);
            }
        }

        /// <summary>
        /// Updates movedEntry in place. It re-parents the entry when the parent directory changes
        /// and moves descendant registry rows for directories. It then sets the new path and name
        /// and saves with a unique name.
        /// </summary>
        private async Task<RegistryEntry> MoveEntryAsync(IRegistryPersistence registryPersistence, string srcPath, string dstPath, RegistryEntry movedEntry, CancellationToken cToken) {
            string srcPathParent = Path.GetDirectoryName(srcPath)!;
            string dstPathParent = Path.GetDirectoryName(dstPath)!;
            string srcPathCleaned = DataPathUtils.GetInternalRelativePath(srcPath);
            string dstPathCleaned = DataPathUtils.GetInternalRelativePath(dstPath);

            // Compared case-insensitively on the raw paths. For example, moving "C:\A\x" to
            // "C:\a\y" counts as the same parent, so only a rename happens.
            if (!srcPathParent.Equals(dstPathParent, StringComparison.OrdinalIgnoreCase)) {
                string dstPathDirectoryName = Path.GetDirectoryName(dstPathCleaned)!;
                await UpdateEntryParentWithoutUpdatingFilePathAsync(registryPersistence, movedEntry, dstPathDirectoryName, cToken);

            }

            if (movedEntry.FileType.IsDirectoryRepresentation()) {
                // Children get movedEntry.CollectionId, which
                // UpdateEntryParentWithoutUpdatingFilePathAsync may just have changed to the
                // destination's collection.
                await registryPersistence.MoveChildrenAndUpdateCollectionIdAsync(srcPathCleaned, dstPathCleaned, movedEntry.CollectionId, cToken);
            }

            string dstFileName = Path.GetFileName(dstPath);
            // The Rename flag is set when the new name differs from the current
            // display name. This is decided before FilePath and DisplayName are overwritten.
            if (movedEntry.DisplayName != dstFileName) {
                movedEntry.FileName = dstFileName;
                movedEntry.ChangeType |= RegistryChangeType.Rename;
            }
            movedEntry.FilePath = dstPathCleaned;
            movedEntry.DisplayName = dstFileName;
            // The check below detects whether this call left DisplayName different from
            // dstFileName.
            await _registryPersistenceResource.UpdateWithUniqueNameAsync(registryPersistence, movedEntry, cToken);

            if (movedEntry.DisplayName == dstFileName) {
                // No unique conflict suffix handling needed, we are done
                return movedEntry;
            }

            // If we got here, the storage provider may hold a pre-rename version of the file in the system, so we have to move it, so that our logic can synchronize it
            string prevFullPath = DataPathUtils.GetFullPath(dstPathCleaned);
            // Nothing to relocate when no item sits at the requested destination path.
            if (!_fileUtils.PathExists(prevFullPath)) {
                return movedEntry;
            }

            // FilePath now holds the name the save produced, so the item on disk is moved from the
            // requested name to that name.
            string newFullPath = DataPathUtils.GetFullPath(movedEntry.FilePath);

            // Types that are neither documents nor directory representations are not moved on
            // disk.
            if (movedEntry.FileType.IsDocument()) {
                _fileUtils.MoveFile(prevFullPath, newFullPath);
            }
            else if (movedEntry.FileType.IsDirectoryRepresentation()) {
                _fileUtils.MoveDirectory(prevFullPath, newFullPath);
            }

            return movedEntry;
        }

        /// <summary>
        /// Re-points movedEntry at the destination directory but leaves FilePath to MoveEntryAsync.
        /// The checks run in this order: collections are refused, then a missing destination entry
        /// throws TemporaryException. After that, error-status ancestry, crossing tenants and
        /// top-level shared folders are refused with DeniedActionOperationException.
        /// </summary>
        private async Task UpdateEntryParentWithoutUpdatingFilePathAsync(IRegistryPersistence registryPersistence, RegistryEntry movedEntry, string dstDirectoryName, CancellationToken cToken) {
            if (movedEntry.FileType.IsCollection()) {
                throw new DeniedActionOperationException("Cannot move a collection", DeniedAction.MOVE_COLLECTION_FOLDER);
            }

            RegistryEntry? dstDirectory = await _placeholderResource.GetEntryForPlaceholderAsync(registryPersistence, dstDirectoryName, cToken);
            if (dstDirectory is null) {
                throw new TemporaryException("Parent directory entry for '" + Obfuscator.Path(dstDirectoryName) + "' not found.");
            }
            if (await registryPersistence.HasAncestorWithErrorAsync(dstDirectory.Id, cToken)) {
                throw new DeniedActionOperationException($"Cannot move to location {dstDirectory.LogName} because it or any of its parents has an error status. Resolve the error first.", DeniedAction.MOVE_TO_ERROR_HIERARCHY);
            }

            if (IsMoveBetweenTenants(dstDirectory, movedEntry) || dstDirectory.FileType.IsTenant()) {
                throw new DeniedActionOperationException("Cannot move between tenants", DeniedAction.MOVE_BETWEEN_TENANTS);
            }

            // Check for top-level shared folder
            if (await IsTopLevelSharedFolder(registryPersistence, movedEntry, cToken)) {
                throw new DeniedActionOperationException("Cannot move top shared folder", DeniedAction.MOVE_SHARED_FOLDER);
            }

            // Runs while movedEntry still has its old CollectionId and FilePath, which the
            // duplicate removal uses.
            await RemoveDocumentIdsInTargetCollectionAsync(registryPersistence, movedEntry, dstDirectory, cToken);

            // The original location is recorded only once: if an entry moves from F1 to F2 and
            // then to F3, the Prev ids still name F1. PrevFolderId is set only when the old parent
            // is a Folder, while PrevCollectionId is copied regardless.
            if (movedEntry.PrevFolderId is null && movedEntry.PrevCollectionId is null) {
                var parentDirectory = await registryPersistence.LoadByIdAsync(movedEntry.ParentId, cToken);
                if (parentDirectory is not null && parentDirectory.FileType == RegistryType.Folder) {
                    movedEntry.PrevFolderId = parentDirectory.BackendId;
                }
                movedEntry.PrevCollectionId = movedEntry.CollectionId;
            }
            movedEntry.ParentId = dstDirectory.Id;
            movedEntry.CollectionId = dstDirectory.CollectionId;
            movedEntry.ChangeType |= RegistryChangeType.Moved;
        }

        /// <summary>
        /// Only moves that change the parent have side effects, and here the cleaned parent paths
        /// are compared ordinally. The status update runs before the old parents are cleaned up.
        /// </summary>
        private async Task HandleMoveSideEffectsAsync(IRegistryPersistence p, IFileTransferPersistence fileTransferPersistence, string srcPath, string dstPathCleaned, string previousParentId, RegistryEntry newEntry, CancellationToken cToken) {
            string srcParentPath = Path.GetDirectoryName(srcPath)!;
            string dstParentPath = Path.GetDirectoryName(dstPathCleaned)!;

            if (srcParentPath != dstParentPath) {
                await UpdateSyncStatusAsync(p, fileTransferPersistence, srcPath, newEntry, dstPathCleaned, cToken);
                await CleanupParentsAsync(srcPath, p, previousParentId, cToken);
            }
        }

        /// <summary>
        /// Empty non-synced parents are pruned, starting at the old parent id, only when the
        /// source's parent path is not synced.
        /// </summary>
        private async Task CleanupParentsAsync(string srcPath, IRegistryPersistence p, string previousParentId, CancellationToken cToken) {
            var sourceParentPath = Path.GetDirectoryName(srcPath)!;
            if (!await _registryPersistenceResource.IsSyncedPathAsync(p, sourceParentPath, cToken)) {
                await _syncUtils.RemoveAllNotSyncedEmptyParentsAsync(p, previousParentId, cToken);
            }
        }

        /// <summary>
        /// Moving into a synced path pulls in content. A document missing on disk gets a download
        /// ensured. A folder coming from a non-synced path has DELETED cleared.
        /// </summary>
        private async Task UpdateSyncStatusAsync(IRegistryPersistence registryPersistence, IFileTransferPersistence fileTransferPersistence, string srcPath, RegistryEntry entry, string dstPathCleaned, CancellationToken cToken) {
            // entry.FilePath is already the destination, so this asks whether the destination is
            // synced.
            if (!await _registryPersistenceResource.IsSyncedPathAsync(registryPersistence, entry.FilePath, cToken)) {
                return;
            }

            string fullPath = DataPathUtils.EnsureIsAbsolutePath(dstPathCleaned);

            switch (entry.FileType) {
                case RegistryType.Document:
                    // Checked with File.Exists on the absolute destination path, not through
                    // _fileUtils.
                    if (!File.Exists(fullPath)) {
                        await _fileTransferService.EnsureDownloadExistsAsync(registryPersistence, fileTransferPersistence, entry.Id, cToken);
                    }
                    break;
                case RegistryType.Folder:
                    // A folder moved between two synced paths keeps its status. Types other than
                    // Document and Folder are left unchanged.
                    if (!await _registryPersistenceResource.IsSyncedPathAsync(registryPersistence, srcPath, cToken)) {
                        await registryPersistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.DELETED, RegistryStatus.NONE, cToken);
                    }
                    break;
            }
        }

        /// <summary>
        /// Merges sourceEntry into the entry already at the destination and returns the reloaded
        /// target. The target loses its DELETED change type; file representations are also marked
        /// CHANGED and gain selected source status bits. A failed update throws
        /// FileSystemOperationException before the source is touched.
        /// </summary>
        private static async Task<RegistryEntry> ReplaceEntryAsync(IRegistryPersistence registryPersistence, RegistryEntry sourceEntry, RegistryEntry targetEntry, CancellationToken cToken) {
            RegistryEntry affectedEntry = await registryPersistence.LoadByIdAsync(targetEntry.Id, cToken);

            affectedEntry.ChangeType &= ~RegistryChangeType.DELETED;

            if (affectedEntry.FileType.IsFileRepresentation()) {
                affectedEntry.ChangeType |= RegistryChangeType.CHANGED;
                affectedEntry.Status |= GetMergedStatusOnReplacement(sourceEntry, affectedEntry);
            }

            if (!await registryPersistence.UpdateEntryAsync(affectedEntry, cToken)) {
                throw new FileSystemOperationException("Cannot update registry entry", Vanara.PInvoke.NTStatus.STATUS_INTERNAL_ERROR);
            }

            // A source without a backend connection is deleted from the registry. Otherwise it
            // stays in the registry and gets the DELETED change type.
            if (!sourceEntry.HasBackendConnection) {
                _logger.Debug($"Source entry {sourceEntry.LogName} does not have a backend connection. Will delete registry entry directly.");
                await registryPersistence.DeleteRegistryAsync(sourceEntry.Id, cToken);
                return affectedEntry;
            }

            // A different BackendId means the two entries are unrelated on the backend, so the
            // source is also flagged HasConflictAfterBackendResolution. With the same BackendId,
            // only the DELETED change type set below applies.
            if (affectedEntry.BackendId != sourceEntry.BackendId) {
                _logger.Debug($"After replacement source entry {sourceEntry.LogName} will be fully deleted.");
                await registryPersistence.UpdateStatusByIdAsync(sourceEntry.Id, RegistryStatus.NONE, RegistryStatus.HasConflictAfterBackendResolution, cToken);
            } else {
                _logger.Debug($"After replacement source entry {sourceEntry.LogName} will be removed from its collection.");
            }

            // Adds DELETED to the source's change type in both BackendId branches.
            await registryPersistence.UpdateChangeTypeByIdAsync(sourceEntry.Id, RegistryChangeType.NONE, RegistryChangeType.DELETED, cToken);
            return affectedEntry;
        }

        /// <summary>
        /// Source status bits outside the chosen mask are dropped, and the caller ORs the result
        /// into the target, so no existing target bit is cleared. Which mask applies depends only
        /// on whether the two BackendIds differ.
        /// </summary>
        private static RegistryStatus GetMergedStatusOnReplacement(RegistryEntry sourceEntry, RegistryEntry affectedEntry) =>
            sourceEntry.Status & (affectedEntry.BackendId != sourceEntry.BackendId
                // When replacing an entry from a different backend collection, the status downloaded from the file system is merged with what we know about the entry already.
                ? STATUS_TO_MIGRATE_ON_UNRELATED_FILE_REPLACEMENT
                // When replacing an entry within a backend collection, the status downloaded from the file system is merged with what we know about the entry already.
                : STATUS_TO_MIGRATE_ON_RELATED_FILE_REPLACEMENT
            );

        /// <summary>
        /// Tenants are told apart by UserId alone.
        /// </summary>
        private static bool IsMoveBetweenTenants(RegistryEntry sourceEntry, RegistryEntry targetEntry) => targetEntry.UserId != sourceEntry.UserId;

        /// <summary>
        /// Returns the persistence task directly without awaiting it. Skips when either side lacks
        /// a backend collection or the collection does not change. A file representation removes
        /// duplicates by its Id and BackendId; any other type removes duplicates under its
        /// FilePath, which is still the source path at this point.
        /// </summary>
        private static Task RemoveDocumentIdsInTargetCollectionAsync(IRegistryPersistence registryPersistence, RegistryEntry movedEntry, RegistryEntry dstDirectory, CancellationToken cToken) {
            if (movedEntry.BackendId is null || dstDirectory.CollectionId is null) {
                // Moved entry is not assigned to a backend collection, or target parent entry is not
                return Task.CompletedTask;
            }

            if(movedEntry.CollectionId == dstDirectory.CollectionId) {
                return Task.CompletedTask;
            }

            if (movedEntry.FileType.IsFileRepresentation()) {
                return registryPersistence.RemoveDuplicateOfDocumentInCollectionAsync(movedEntry.Id, movedEntry.BackendId, dstDirectory.CollectionId, cToken);
            }

            return registryPersistence.RemoveDuplicateTargetDocumentsForMoveAsync(movedEntry.FilePath, dstDirectory.CollectionId, cToken);
        }

        /// <summary>
        /// Undoes the move on disk only. The entry still describes the pre-move location, so an
        /// item found at pathAfterRename is moved back there. If nothing exists there, only pinning
        /// and integrity are refreshed.
        /// </summary>
        private async Task RevertRenameOrMoveBeforeRegistryChangesAsync(RegistryEntry entry, string pathAfterRename, CancellationToken cToken) {
            _logger.Warn($"The folder {entry.LogName} cannot be renamed. Reverting rename.");

            string prevFullPath = DataPathUtils.GetFullPath(entry);
            if (this._fileUtils.PathExists(pathAfterRename)) {
                if (entry.FileType.IsDocument()) {
                    this._fileUtils.MoveFile(pathAfterRename, prevFullPath);
                } else {
                    this._fileUtils.MoveDirectory(pathAfterRename, prevFullPath);
                }
            }

            await this._directoryPinResource.CheckDirectoryParentPinnedAndPinAsync(entry, cToken);

            // Different entries may trigger this function in a chained manner: e.g. rename of entry[1] to entry[2] however, also rename of entry[2] to entry[3]
            // Hence, we need to control whether there is an error in the prev or target path.
            await this._placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
        }
    }
}
