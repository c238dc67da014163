/*
 * Undoes a failed local rename by giving an entry back the name the server currently holds.
 * RevertRenameAsync first asks the server for the name. If the server reports it not found, the
 * entry is deleted locally and the method returns false. Otherwise one registry transaction clears
 * the rename flag, sets status bits from the error code, updates or renames the row (moving
 * children for directory-like entries) and moves the item on disk. After that transaction it
 * checks placeholder integrity and, for directory representations, the parent pin.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.Revert
{
    public class RevertRenameResource : IRevertRenameResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(RevertRenameResource));

        private readonly IFileSystemLockResource _lockResource;
        private readonly IFileUtils _fileUtils;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IDbExecutor _dbExecutor;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly ICollectionRestClient _collectionRestClient;
        private readonly IFolderRestClient _folderRestClient;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly IDirectoryPinResource _directoryPinResource;

        public RevertRenameResource(IFileSystemLockResource lockResource, IFileUtils fileUtils,
            IFileSystemResource fileSystemResource, IDbExecutor dbExecutor,
            IPlaceholderIntegrityResource placeholderIntegrityResource, ICollectionRestClient collectionRestClient,
            IFolderRestClient folderRestClient, IDocumentRestClient documentRestClient,
            IRegistryPersistenceResource registryPersistenceResource, IDirectoryPinResource directoryPinResource)
        {
            _lockResource = lockResource;
            _fileUtils = fileUtils;
            _fileSystemResource = fileSystemResource;
            _dbExecutor = dbExecutor;
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _collectionRestClient = collectionRestClient;
            _folderRestClient = folderRestClient;
            _documentRestClient = documentRestClient;
            _registryPersistenceResource = registryPersistenceResource;
            _directoryPinResource = directoryPinResource;
        }

        /// <summary>
        /// Returns true after reverting to the server name and false after deleting an entry the
        /// server no longer has. It throws for links, and throws TemporaryException when a real
        /// rename is needed but the entry is locked. The errorCode affects only documents.
        /// </summary>
        public async Task<bool> RevertRenameAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(entry);
            if (entry.FileType == RegistryType.Link)
            {
                throw new ArgumentException($"{nameof(entry.FileType)} {RegistryType.Link} is not supported");
            }

            // The failed name and path are captured before entry.Rename changes the entry. The old
            // path is still needed later to find the item on disk and to move its children.
            var failedName = entry.FileName;
            var failedPath = entry.FilePath;

            string? remoteName = await GetRemoteNameOrNullIfNotFoundAsync(entry, cToken);
            if (remoteName == null)
            {
                _logger.Warn("Cannot revert rename for " + entry.LogName +
                             " as it no longer exists on server. Deleting it locally.");
                // Deletion goes through its own registry transaction, and nothing on disk is
                // renamed in this branch.
                await _dbExecutor.TransactionalAsync<IRegistryPersistence>(
                    (registryPersistence, token) => _fileSystemResource.DeleteEntryAsync(registryPersistence, entry,
                        token), cToken);
                return false;
            }

            // The lock matters only when the names differ. If local "b.txt" already matches server
            // "b.txt", nothing is moved, so a locked entry can still be updated.
            if (failedName != remoteName && _lockResource.IsEntryLockedForMoveOrRename(entry))
            {
                throw new TemporaryException(
                    $"Attempt to revert local rename on {entry.LogName}. But the entry is locked.");
            }

            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (registryPersistence, token) =>
            {
                // Only the rename bit is cleared; any other pending change flags stay set on the
                // entry.
                entry.ChangeType &= ~RegistryChangeType.Rename;
                UpdateStatusBasedOnErrorCode(entry, errorCode);

                // When the name already matches, only the cleared flag and status bits need
                // saving. Otherwise the entry takes the server name and goes through the
                // unique-name registry update.
                if (failedName == remoteName)
                {
                    await registryPersistence.UpdateEntryAsync(entry, token);
                }
                else
                {
                    entry.Rename(remoteName);
                    await RevertRenameInRegistryAsync(registryPersistence, failedPath, entry, token);
                }

                // entry.FilePath is read after the registry update, so the target path reflects
                // the name that update left on the entry. The disk move runs inside the
                // transaction delegate, after the registry changes.
                string failedFullPath = DataPathUtils.GetFullPath(failedPath);
                string oldFullPath = DataPathUtils.GetFullPath(entry.FilePath);
                MoveEntry(entry.FileType, failedFullPath, oldFullPath);
            }, cToken);

            // Runs only after the transactional call has finished.
            await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
            if (entry.FileType.IsDirectoryRepresentation())
            {
                await _directoryPinResource.CheckDirectoryParentPinnedAndPinAsync(entry, cToken);
            }

            return true;
        }

        /// <summary>
        /// Only NotFoundException becomes null; any other server or network exception still
        /// propagates to the caller.
        /// </summary>
        private async Task<string?> GetRemoteNameOrNullIfNotFoundAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                return await GetRemoteNameAsync(entry, cToken);
            }
            catch (NotFoundException) // not found
            {
                return null;
            }
        }

        /// <summary>
        /// Folders and documents are looked up by BackendId, and collections by CollectionId. The
        /// server name passes through CleanName so it can be compared with local names. Links, and
        /// any other type, end in ArgumentOutOfRangeException.
        /// </summary>
        private async Task<string> GetRemoteNameAsync(RegistryEntry entry, CancellationToken cToken)
        {
            switch (entry.FileType)
            {
                case RegistryType.Folder:
                    return FileNameUtils.CleanName(await _folderRestClient.GetFolderAsync(entry.UserId, entry.BackendId, FolderFields.NAME, cToken));
                case RegistryType.Collection:
                    return FileNameUtils.CleanName(await _collectionRestClient.GetCollectionAsync(entry.UserId, entry.CollectionId, cToken));
                case RegistryType.Document:
                    return FileNameUtils.CleanName(await _documentRestClient.GetDocumentMetadataAsync<DocumentBasicMetadata>(entry.UserId, entry.BackendId, cToken));
            }

            throw new ArgumentOutOfRangeException(nameof(entry.FileType), entry.FileType, null);
        }

        private void MoveEntry(RegistryType fileType, string failedPath, string oldPath)
        {
            // Only the last path components are compared. For example, "x/a.txt" against "x/a.txt"
            // means there is nothing to move.
            if (Path.GetFileName(failedPath) == Path.GetFileName(oldPath))
            {
                return;
            }

            // Documents are moved as files; folders and collections are moved as directories.
            if (fileType == RegistryType.Document)
            {
                _fileUtils.MoveFile(failedPath, oldPath);
            }
            else
            {
                _fileUtils.MoveDirectory(failedPath, oldPath);
            }
        }

        /// <summary>
        /// Status bits are OR-ed in, so existing bits are kept. A code of 201 adds
        /// NotCompleteMatch, 308 adds Incomplete, and any other code changes nothing.
        /// </summary>
        private void UpdateStatusBasedOnErrorCode(RegistryEntry entry, int? errorCode)
        {
            if (entry.FileType != RegistryType.Document || !errorCode.HasValue)
            {
                return;
            }

            // 201 return code indicates not complete match, but file was created.
            switch (errorCode.Value)
            {
                case 201:
                    entry.Status |= RegistryStatus.NotCompleteMatch;
                    break;
                case 308:
                    entry.Status |= RegistryStatus.Incomplete;
                    break;
            }
        }

        /// <summary>
        /// Directory-like entries move their children from the failed path prefix to the restored
        /// entry.FilePath and take the entry's CollectionId.
        /// </summary>
        private async Task RevertRenameInRegistryAsync(IRegistryPersistence registryPersistence, string failedPath,
            RegistryEntry entry, CancellationToken cToken)
        {
            await _registryPersistenceResource.UpdateWithUniqueNameAsync(registryPersistence, entry, cToken);
            if (entry.FileType.IsDirectoryRepresentation())
            {
                await registryPersistence.MoveChildrenAndUpdateCollectionIdAsync(failedPath, entry.FilePath,
                    entry.CollectionId, cToken);
            }
        }
    }
}
