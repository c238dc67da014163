/*
 * Moves a locally moved entry back to its previous parent and reports whether it did. A locked
 * entry raises TemporaryException, leaving retrying to the caller. Inside one TransactionalAsync
 * call it resolves the previous parent from PrevFolderId, or from PrevCollectionId when that is
 * null. With neither id it adds DuplicatedNameConflict; with a parent that is gone and not itself
 * moved, it deletes the entry instead. Only a real move back returns true and triggers a
 * placeholder integrity check after the transaction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Exceptions;
using log4net;

namespace TorneTor.Resource.Revert
{
    /// <summary>
    /// Reverts a local move of an entry by moving it back to its previous parent.
    /// </summary>
    public class RevertMoveResource : IRevertMoveResource
    {
        private readonly IFileSystemLockResource _lockResource;
        private readonly IFileUtils _fileUtils;
        private readonly IDbExecutor _dbExecutor;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly ILog _logger = LogManager.GetLogger(typeof(RevertMoveResource));

        public RevertMoveResource(IFileSystemLockResource lockResource, IFileUtils fileUtils, IFileSystemResource fileSystemResource,
            IDbExecutor dbExecutor, IPlaceholderIntegrityResource placeholderIntegrityResource, IRegistryPersistenceResource registryPersistenceResource)
        {
            _lockResource = lockResource;
            _fileUtils = fileUtils;
            _fileSystemResource = fileSystemResource;
            _dbExecutor = dbExecutor;
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _registryPersistenceResource = registryPersistenceResource;
        }

        public async Task<bool> RevertMoveAsync(RegistryEntry entry, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(entry, nameof(entry));
            // Checked before the transaction, so a locked entry leaves the registry and disk
            // untouched.
            if (_lockResource.IsEntryLockedForMoveOrRename(entry))
            {
                throw new TemporaryException("Attempt to revert local move on " + entry.LogName + ". But the entry is locked.");
            }
            // Set inside the lambda and left false on both early returns, which callers read as
            // nothing to follow up.
            var reverted = false;
            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (registryPersistence, token) =>
                {
                    if (entry.PrevFolderId == null && entry.PrevCollectionId == null)
                    {
                        _logger.Error($"Attempted to revert local move on {entry.LogName} but no previous parent information is available. Adding error state to document.");
                        await registryPersistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.DuplicatedNameConflict, token);
                        return;
                    }
                    // When both ids are set, PrevFolderId wins and the collection id is ignored.
                    var previousParent = await (entry.PrevFolderId != null ? registryPersistence.LoadFolderByIdAsync(entry.PrevFolderId, token) : registryPersistence.LoadCollectionByBackendIdAsync(entry.PrevCollectionId, token));
                    // A parent with IsMoved is accepted even if _fileUtils.Exists reports it
                    // missing on disk. A parent that is not moved must exist there.
                    if (previousParent == null || (!previousParent.IsMoved && !_fileUtils.Exists(previousParent)))
                    {
                        // If the parent does not exist anymore and it is not going to be moved, the entry does not have a valid parent. Thus delete it.
                        _logger.Warn($"Attempted to revert local move but the original parent (Folder: '{entry.PrevFolderId}' Collection: '{entry.PrevCollectionId}') no longer exists. Deleting the entry instead.");
                        await _fileSystemResource.DeleteEntryAsync(registryPersistence, entry, token);
                        return;

                    }
                    _logger.DebugFormat("{0} has been moved, but move is not allowed. Reverting.", entry.LogName);
                    // The entry is marked as moved in the registry before the file system move
                    // runs.
                    await _registryPersistenceResource.MarkAsMovedAsync(registryPersistence, entry, token);
                    // Set before MoveEntryAsync; if the move throws, the exception leaves the
                    // method and this flag is never read.
                    reverted = true;
                    await _fileSystemResource.MoveEntryAsync(registryPersistence, entry, previousParent, token);
                }
                , cToken);
            if (reverted)
            {
                // Runs after the transaction call has returned, and only when the entry was
                // actually moved back.
                await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
            }
            return reverted;
        }
    }
}
