/*
 * Keeps registry entries and the files and folders on disk in step when names collide, and when
 * entries are created, moved, deleted or replaced by a changed document. Document, folder and
 * collection creation builds an entry, attaches rights derived from the user's groups and stores
 * it through StoreWithUniqueNameAsync, which renames clashing entries first. Renaming runs through
 * UniquifyNameAsync, which tries candidate names until no other entity holds the path, and
 * UpdateDuplicateEntryAsync, which then moves the item on disk and its children in the registry.
 * DeleteEntryAsync undoes a rename through DeUniquifyEntryAsync once the clash is gone. All
 * registry reads and writes go through the IRegistryPersistence passed to each call, so the class
 * holds no registry state of its own.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace TorneTor.Persistence.Registry.Resource
{
    public class RegistryPersistenceResource : IRegistryPersistenceResource
    {
        /// <summary>
        /// Performs every file and directory move on disk that a rename or move needs.
        /// </summary>
        private readonly IFileUtils _fileUtils;
        private readonly ILog _logger = LogManager.GetLogger(typeof(RegistryPersistenceResource));
        /// <summary>
        /// Used to mark a renamed or moved path as an ignored placeholder when its name is one
        /// FileNameUtils treats as ignored.
        /// </summary>
        private readonly IPlaceholderResource _placeholderResource;

        public RegistryPersistenceResource(IFileUtils fileUtils, IPlaceholderResource placeholderResource)
        {
            _fileUtils = fileUtils;
            _placeholderResource = placeholderResource;
        }

        /// <summary>
        /// Stores a new entry. When another entry already uses its name in the same parent, both
        /// the clashing entry and this one are given unique names before the insert, so the stored
        /// entry never shares a path with a different entity.
        /// </summary>
        public async Task StoreWithUniqueNameAsync(IRegistryPersistence persistence, RegistryEntry entry, CancellationToken cToken)
        {
            if (await persistence.HasDifferentEntryWithNameAsync(entry.ParentId, entry.FileName, entry.FilePath, entry.EntityId, cToken))
            {
                await UniquifyAllEntriesAsync(persistence, entry, cToken);
            }
            await persistence.StoreRegistryAsync(entry, cToken);
        }

        /// <summary>
        /// The clashing path is built from the directory of FilePath plus FileName, the wanted name
        /// without any suffix. An entry found there is renamed and moved on disk first; then the
        /// incoming entry is renamed as well, so neither keeps the bare name. For example, a second
        /// "a.txt" beside an existing one leaves both with generated unique names.
        /// </summary>
        public async Task UniquifyAllEntriesAsync(IRegistryPersistence persistence, RegistryEntry entry, CancellationToken cToken)
        {
            var nonDuplicatedPath = Path.Combine(Path.GetDirectoryName(entry.FilePath), entry.FileName);
            var duplicate = await persistence.LoadByFilePathAsync(nonDuplicatedPath, cToken);
            if (duplicate != null)
            {
                _logger.Debug($"Detected duplication on path '{Obfuscator.Path(nonDuplicatedPath)}'. Entry: {duplicate.LogName} (Reg: {duplicate.Id}) is clashing with {entry.LogName} (Reg: {entry.Id})");
                await UpdateDuplicateEntryAsync(persistence, duplicate, nonDuplicatedPath, cToken);
            }
            await UniquifyNameAsync(persistence, entry, cToken);
        }

        /// <summary>
        /// Renames one entry away from originalPath without touching any other entry; it throws
        /// TemporaryException if the entry or a child is locked.
        /// </summary>
        public Task UniquifySingleEntryAsync(IRegistryPersistence persistence, RegistryEntry entry, string originalPath, CancellationToken cToken)
        {
            return UpdateDuplicateEntryAsync(persistence, entry, originalPath, cToken);
        }

        /// <summary>
        /// Returns true when the name clashed and the entry was renamed. Either way the entry is
        /// written back through UpdateEntryAsync, so callers may set a new name or parent first and
        /// rely on this to persist it.
        /// </summary>
        public async Task<bool> UpdateWithUniqueNameAsync(IRegistryPersistence persistence, RegistryEntry entry, CancellationToken cToken)
        {
            var isNotUnique = await persistence.HasDifferentEntryWithNameAsync(entry.ParentId, entry.FileName, entry.FilePath, entry.EntityId, cToken);
            if (isNotUnique)
            {
                await UniquifyAllEntriesAsync(persistence, entry, cToken);
            }
            else
            {
                // With no clash the name is only cleaned: folder-like types lose characters
                // illegal in directory names, other types those illegal in file names.
                entry.SetNameAndPath(Path.GetDirectoryName(entry.FilePath), entry.FileType.IsDirectoryRepresentation()
                    ? FileNameUtils.RemoveDirectoryIllegalCharacters(entry.FileName)
                    : FileNameUtils.RemoveFileIllegalCharacters(entry.FileName));
            }
            await persistence.UpdateEntryAsync(entry, cToken);
            return isNotUnique;
        }

        /// <summary>
        /// Moves an entry back from its unique name to its wanted name once the clash is gone. It
        /// does nothing when FileName and DisplayName already match, because then no suffix was
        /// added.
        /// </summary>
        public async Task DeUniquifyEntryAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken)
        {
            if (entry.FileName == entry.DisplayName)
            {
                return;
            }

            _logger.Debug("Removing unique naming suffix from entry " + entry.LogName + " ...");

            // fullFilePath is the current, suffixed location; the destination is the same
            // directory joined with FileName.
            string fullFilePath = DataPathUtils.GetFullPath(entry.FilePath);
            string destRelativeDirectoryPath = Path.GetDirectoryName(entry.FilePath);
            string destRelativeFilePath = Path.Combine(destRelativeDirectoryPath, entry.FileName);
            string destFullFilePath = DataPathUtils.GetFullPath(destRelativeFilePath);

            // Both checks must pass before the move: an existing destination would be overwritten
            // or clash, and a missing source has nothing to move. Either way the registry entry is
            // left unchanged.
            if (entry.FileType.IsDocument())
            {
                if (File.Exists(destFullFilePath))
                {
                    _logger.Debug("Ignoring unique name suffix removal for entry " + entry.LogName + " as another file already exists with a non-unique name on the file system.");
                    return;
                }
                if (!File.Exists(fullFilePath))
                {
                    _logger.Debug("Ignoring unique name suffix removal for entry " + entry.LogName + " as the file no longer exists on the file system.");
                    return;
                }
                _fileUtils.MoveFile(fullFilePath, destFullFilePath);
            }
            else if (entry.FileType.IsDirectoryRepresentation())
            {
                if (Directory.Exists(destFullFilePath))
                {

                    _logger.Debug("Ignoring unique name suffix removal for entry " + entry.LogName + " as another directory already exists with a non-unique name on the file system.");
                    return;
                }
                if (!Directory.Exists(fullFilePath))
                {
                    _logger.Debug("Ignoring unique name suffix removal for entry " + entry.LogName + " as the directory no longer exists on the file system.");
                    return;
                }

                // After a directory move, a folder whose wanted name counts as ignored is marked
                // as an ignored placeholder at its new location.
                _fileUtils.MoveDirectory(fullFilePath, destFullFilePath);
                if (FileNameUtils.IsIgnored(destRelativeFilePath))
                {
                    await _placeholderResource.IgnorePlaceholderAsync(destFullFilePath, cToken, true);
                }
            }

            // Types that are neither documents nor folder-like skip the disk steps above, but
            // their registry name and path are still reset here.
            entry.SetNameAndPath(destRelativeDirectoryPath, entry.FileName);
            await registryPersistence.UpdateEntryAsync(entry, cToken);

            _logger.Debug("Removed unique naming suffix from entry " + entry.LogName + " as its name is no longer in conflict.");
        }

        public async Task<RegistryEntry> CreateDocumentEntryAsync<T>(IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence, RegistryEntry parent, T metadata, CancellationToken cToken)
            where T : IDocumentBasicMetadata, IDocumentLockMetadata, IDocumentLinkMetadata
        {
            // Throws TemporaryException while an upload with the same cleaned name is pending in
            // the parent folder, so the caller can retry once that upload has finished.
            if (await registryPersistence.HasNewUploadingDocumentAsync(parent.FilePath, FileNameUtils.CleanName(metadata), cToken))
            {
                throw new TemporaryException("A document with the same name is currently being uploaded.");
            }

            var existingRegistryEntries = await GetExistingDocumentsAsync(registryPersistence, metadata.Id, cToken);
            // Entries already holding the same backend document share their EntityId with the new
            // entry; with none, the default value is passed on.
            var entityId = existingRegistryEntries.ToList().Select(e => e.EntityId).FirstOrDefault();

            var entry = RegistryEntry.CreateCloudDocument(parent, metadata, entityId);
            var groupIds = await userGroupPersistence.GetGroupsForUserAsync(parent.UserId, cToken);
            // Rights are computed for the parent's user from the document metadata and the groups
            // that user belongs to.
            RegistryRightData entryRightData = RightsResource.GetDirectRightOnDocument(parent.UserId, metadata, groupIds);
            entry.SetRightData(entryRightData);

            await StoreWithUniqueNameAsync(registryPersistence, entry, cToken);
            _logger.Debug("Stored new document registry entry " + entry.LogName);
            return entry;
        }

        public async Task<RegistryEntry> CreateFolderEntryAsync(IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence, Model.Folder.IFolderBaseData folder, RegistryEntry parentEntry, CancellationToken cToken)
        {
            var entry = RegistryEntry.CreateCloudFolder(parentEntry, folder);
            // New folder entries always carry the IS_PLACEHOLDER flag on top of whatever status
            // CreateCloudFolder set.
            entry.Status |= RegistryStatus.IS_PLACEHOLDER;

            var groupIds = await userGroupPersistence.GetGroupsForUserAsync(parentEntry.UserId, cToken);
            var entryRightData = RightsResource.GetDirectRightOnFolder(parentEntry.UserId, folder, groupIds);
            entry.SetRightData(entryRightData);

            await StoreWithUniqueNameAsync(registryPersistence, entry, cToken);
            _logger.Debug("Stored new folder registry entry " + entry.LogName);
            return entry;
        }

        public async Task<RegistryEntry> CreateCollectionEntryAsync(IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence, Collection collection, RegistryEntry parentEntry, CancellationToken cToken)
        {
            var entry = RegistryEntry.CreateCloudCollection(parentEntry, collection);

            var groupIds = await userGroupPersistence.GetGroupsForUserAsync(parentEntry.UserId, cToken);
            RegistryRightData entryRightData = RightsResource.GetDirectRightOnCollection(parentEntry.UserId, collection, groupIds);
            entry.SetRightData(entryRightData);

            await StoreWithUniqueNameAsync(registryPersistence, entry, cToken);
            _logger.Debug("Stored new collection registry entry " + entry.LogName);
            return entry;
        }

        public async Task<RegistryEntry> CreateTenantEntryAsync(IRegistryPersistence registryPersistence, TenantData tenantData, CancellationToken cToken)
        {
            // Tenant entries get no rights data, unlike documents, folders and collections.
            var tenantEntry = RegistryEntry.CreateCloudTenant(tenantData);

            await StoreWithUniqueNameAsync(registryPersistence, tenantEntry, cToken);
            _logger.Debug("Stored new tenant registry entry " + tenantEntry.LogName);
            return tenantEntry;
        }

        /// <summary>
        /// Does nothing when the entry already sits below newParent, even if name or collectionId
        /// differ.
        /// </summary>
        public async Task MoveBelowParentAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, RegistryEntry newParent, string name, string collectionId, CancellationToken cToken)
        {
            if (entry.ParentId == newParent.Id)
            {
                return;
            }

            // The old path is captured before SetNameAndPath and the uniquifying update change
            // FilePath; it is needed for the registry children and the disk move below.
            var oldPath = entry.FilePath;

            entry.SetNameAndPath(newParent.FilePath, name);
            entry.ParentId = newParent.Id;
            entry.CollectionId = collectionId;

            await UpdateWithUniqueNameAsync(registryPersistence, entry, cToken);

            if (entry.FileType.IsDirectoryRepresentation())
            {
                // Children are re-pathed from oldPath to the final, possibly uniquified path, and
                // given the new collection id.
                await registryPersistence.MoveChildrenAndUpdateCollectionIdAsync(oldPath, entry.FilePath, collectionId, cToken);
            }

            var oldFullPath = DataPathUtils.GetFullPath(oldPath);
            var newFullPath = DataPathUtils.GetFullPath(entry.FilePath);
            // A folder-like entry whose directory is missing falls through to the file check; if
            // neither exists, only the registry changes.
            if (entry.FileType.IsDirectoryRepresentation() && Directory.Exists(oldFullPath))
            {
                _fileUtils.MoveDirectory(oldFullPath, newFullPath);
            }
            else if (File.Exists(oldFullPath))
            {
                _fileUtils.MoveFile(oldFullPath, newFullPath);
            }
        }

        private Task<IEnumerable<RegistryEntry>> GetExistingDocumentsAsync(IRegistryPersistence registryPersistence, string documentId, CancellationToken cToken)
        {
            return registryPersistence.LoadByBackendIdAsync(documentId, RegistryType.Document, cToken);
        }

        /// <summary>
        /// Looks up entries by the path formed from the entry's directory and its FileName without
        /// extension, plus FileName, and drops the entry itself. It returns the match only when
        /// exactly one remains; zero or several matches return null.
        /// </summary>
        public async Task<RegistryEntry> FindNameConflictingSiblingEntryAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken)
        {
            var folderNameWithoutUniqueNameSuffix = Path.Combine(Path.GetDirectoryName(entry.FilePath), Path.GetFileNameWithoutExtension(entry.FileName));
            var filesInDirectory = (await registryPersistence.LoadByFilePathAndNameAsync(folderNameWithoutUniqueNameSuffix, entry.FileName, cToken)).Where(o => o.Id != entry.Id);
            var filesInDirectoryArray = filesInDirectory.ToArray();
            if (filesInDirectoryArray.Length != 1)
            {
                return null;
            }
            return filesInDirectoryArray[0];
        }

        public Task<bool> IsSyncedPathAsync(IRegistryPersistence registryPersistence, string path, CancellationToken cToken)
        {
            // Returns true when any path yielded by GetAllParentPaths for this path carries the
            // IGNORED status.
            return registryPersistence.AnyPathHasStatusAsync(path.GetAllParentPaths(), RegistryStatus.IGNORED, cToken);
        }

        public Task<RegistryEntry> FindEntryInRootBranchOfAsync(IRegistryPersistence registryPersistence, string backendId, RegistryEntry parent, CancellationToken cToken)
        {
            // Finds the first entry with this backend id whose directory starts with the first
            // three segments of the parent's path, as cut by GetSyncRootPath.
            return registryPersistence.LoadFirstByBackendIdAndDirectoryPrefixAsync(backendId, GetSyncRootPath(parent.FilePath), cToken);
        }

        /// <summary>
        /// Aligns the entry's ARCHIVED flag with that of its new collection after a move. It
        /// returns early when the collection id is unchanged or the collection is not in the
        /// registry.
        /// </summary>
        public async Task RefreshArchivedStatusOnMoveAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken)
        {
            if (entry.CollectionId == entry.PrevCollectionId)
            {
                return;
            }
            var parentCollection = await registryPersistence.LoadCollectionByBackendIdAsync(entry.CollectionId, cToken);
            if (parentCollection == null)
            {
                return;
            }
            if (entry.IsStatusArchived)
            {
                if (parentCollection.IsStatusArchived)
                {
                    return;
                }
                // The flag is changed both on the in-memory entry and in the stored status, so
                // callers holding the entry see the same value that was persisted.
                entry.Status &= ~RegistryStatus.ARCHIVED;
                await registryPersistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.ARCHIVED, RegistryStatus.NONE, cToken);
            }
            else
            {
                if (!parentCollection.IsStatusArchived)
                {
                    return;
                }
                entry.Status |= RegistryStatus.ARCHIVED;
                await registryPersistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.ARCHIVED, cToken);
            }
        }

        public async Task DeleteEntryAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken)
        {
            // The sibling is looked up before the delete so a clash this delete resolves can be
            // undone afterwards.
            var conflictPartner = await FindNameConflictingSiblingEntryAsync(registryPersistence, entry, cToken);

            // The lock check comes before DeleteRegistryAsync, so a locked sibling causes a
            // TemporaryException with nothing deleted yet.
            if (TestFileLock.IsEntryLockedForMoveOrRename(conflictPartner))
            {
                throw new TemporaryException($"Deletion of entry {entry.LogName} would resolve naming conflict with sibling {conflictPartner.LogName} but the sibling is locked.");
            }

            await registryPersistence.DeleteRegistryAsync(entry.Id, cToken);

            if (conflictPartner != null)
            {
                await DeUniquifyEntryAsync(registryPersistence, conflictPartner, cToken);
            }
        }

        /// <summary>
        /// Clears the Moved flag and the previous collection and folder ids in memory, then records
        /// the same state in the registry by id.
        /// </summary>
        public Task MarkAsMovedAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken)
        {
            entry.ChangeType &= ~RegistryChangeType.Moved;
            entry.PrevCollectionId = null;
            entry.PrevFolderId = null;
            return registryPersistence.MarkAsMovedAsync(entry.Id, cToken);
        }

        /// <summary>
        /// Renames an entry that holds originalPath and carries the rename onto disk and onto
        /// registry children. The lock check runs first, so a locked entry or child throws before
        /// anything changes.
        /// </summary>
        private async Task UpdateDuplicateEntryAsync(IRegistryPersistence persistence, RegistryEntry duplicate, string originalPath, CancellationToken cToken)
        {
            if (TestFileLockMultiple.IsAnyChildEntryLockedForMoveOrRename(duplicate))
            {
                throw new TemporaryException("Cannot create unique file or folder names as a duplicate exists for " + duplicate.LogName + " but rename failed because the file or folder is locked.");
            }

            // The full old path is resolved before UniquifyNameAsync rewrites FilePath, because
            // the disk move needs the old location.
            var fullOldPath = DataPathUtils.GetFullPath(originalPath);
            await UniquifyNameAsync(persistence, duplicate, cToken);

            var fullDuplicateFilePath = DataPathUtils.GetFullPath(duplicate.FilePath);
            // A document is moved only when the old file exists and the new name is still free on
            // disk.
            if (duplicate.FileType.IsDocument() && File.Exists(fullOldPath) && !File.Exists(fullDuplicateFilePath))
            {
                _fileUtils.MoveFile(fullOldPath, fullDuplicateFilePath);
            }
            else if (duplicate.FileType.IsDirectoryRepresentation() && !Directory.Exists(fullDuplicateFilePath))
            {
                if (Directory.Exists(fullOldPath))
                {
                    _fileUtils.MoveDirectory(fullOldPath, fullDuplicateFilePath);
                }
                // Registry children are re-pathed whenever the new directory name is free, even if
                // the old directory no longer exists on disk.
                await persistence.MoveChildrenAsync(originalPath, duplicate.FilePath, cToken);
            }
            await persistence.UpdateEntryAsync(duplicate, cToken);

            // The check uses the directory plus FileName, the wanted name, while the placeholder
            // call uses the new uniquified location.
            if (FileNameUtils.IsIgnored(Path.Combine(Path.GetDirectoryName(duplicate.FilePath), duplicate.FileName)))
            {
                await _placeholderResource.IgnorePlaceholderAsync(fullDuplicateFilePath, cToken, true);
            }

            _logger.Debug($"Created unique name for {duplicate.LogName} from '{Obfuscator.Path(originalPath)}' as its name conflicts with another file system entry.");
        }

        /// <summary>
        /// Tries candidate names from GetUniquifiedName starting at 0, rewriting DisplayName and
        /// FilePath each round while FileName stays the wanted name. The loop ends at the first
        /// path no other entity holds; cancellation is checked before each try.
        /// </summary>
        private async Task UniquifyNameAsync(IRegistryPersistence persistence, RegistryEntry duplicate, CancellationToken cToken)
        {
            var i = 0u;
            do
            {
                cToken.ThrowIfCancellationRequested();
                duplicate.DisplayName = duplicate.GetUniquifiedName(i++);
                duplicate.FilePath = Path.Combine(Path.GetDirectoryName(duplicate.FilePath), duplicate.DisplayName);
            }
            while (await FilePathUsedForOtherEntityAsync(persistence, duplicate, cToken));
        }

        /// <summary>
        /// A path counts as taken only by an entry of a different entity, so an entry's own stored
        /// record never blocks its name.
        /// </summary>
        private async Task<bool> FilePathUsedForOtherEntityAsync(IRegistryPersistence persistence, RegistryEntry duplicate, CancellationToken cToken)
        {
            var existingEntryWithNewName = await persistence.LoadByFilePathAsync(duplicate.FilePath, cToken);
            return existingEntryWithNewName != null && existingEntryWithNewName.EntityId != duplicate.EntityId;
        }

        private string GetSyncRootPath(string path)
        {
            // Keeps the first three segments of the path. For example, "a\b\c\d.txt" becomes
            // "a\b\c", and a path with three or fewer segments is returned unchanged.
            return string.Join(Path.DirectorySeparatorChar, path.Split(Path.DirectorySeparatorChar).Take(3));
        }

        /// <summary>
        /// Updates existing registryEntry to represent the changed registryDocument.
        /// </summary>
        public async Task StoreAsChangeOfAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, RegistryEntry previousDocument, IEnumerable<RegistryEntry> currentBackendIdOwner, CancellationToken cToken)
        {
            // Order matters: the owner in the previous document's collection is unlinked first,
            // entity ids are reconciled, properties are copied, the entry is inserted, and only
            // then are copies in other collections updated from it.
            await ClearDocumentIdInCollection(registryPersistence, currentBackendIdOwner, previousDocument.CollectionId, cToken);
            if (entry.EntityId != previousDocument.EntityId)
            {
                await SwapOrDeleteEntityOfEntry(registryPersistence, entry, previousDocument, cToken);
            }
            TransferPropertiesOfPreviousDocumentToEntry(entry, previousDocument);
            await registryPersistence.InsertEntryAsync(entry, cToken);
            await UpdateDocumentsInOtherCollections(registryPersistence, currentBackendIdOwner, entry, cToken);
        }

        /// <summary>
        /// The entry takes over identity, location and content fields of the previous document. Its
        /// change type becomes CHANGED, and the Running bit is cleared from the copied status.
        /// </summary>
        private void TransferPropertiesOfPreviousDocumentToEntry(RegistryEntry entry, RegistryEntry previousDocument)
        {
            entry.BackendId = previousDocument.BackendId;
            entry.Checksum = previousDocument.Checksum;
            entry.Version = previousDocument.Version;
            entry.ParentId = previousDocument.ParentId;
            entry.FileType = previousDocument.FileType;
            entry.DisplayName = previousDocument.DisplayName;
            entry.FilePath = previousDocument.FilePath;
            entry.FileName = previousDocument.FileName;
            entry.CollectionId = previousDocument.CollectionId;
            entry.ChangeType = RegistryChangeType.CHANGED;
            entry.FileSize = previousDocument.FileSize;
            entry.UploadDate = previousDocument.UploadDate;
            entry.VersionDate = previousDocument.VersionDate;
            entry.Status = previousDocument.Status & ~RegistryStatus.Running;
        }

        private async Task SwapOrDeleteEntityOfEntry(IRegistryPersistence registryPersistence, RegistryEntry entry, RegistryEntry previousDocument, CancellationToken cToken)
        {
            // The entry's temporary file, if any, overwrites the previous document's temporary
            // file.
            if (File.Exists(DataPathUtils.GetDocumentTmpFilePath(entry)))
            {
                File.Copy(DataPathUtils.GetDocumentTmpFilePath(entry), DataPathUtils.GetDocumentTmpFilePath(previousDocument), true);
            }
            // was synced from another collection, find the reference in its collection and updated the entityId there. The synced file will stay in it's own collection
            var previousDocumentEntry = await registryPersistence.LoadByIdAsync(previousDocument.Id, cToken);
            if (previousDocumentEntry != null)
            {
                // Together with the assignment below, this swaps the two entity ids when the
                // previous document is still stored.
                previousDocumentEntry.EntityId = entry.EntityId;
                await registryPersistence.UpdateEntryAsync(previousDocumentEntry, cToken);
            }
            entry.EntityId = previousDocument.EntityId; // ASSUMPTION: the new document is the same document, it must have the same entity id
        }

        /// <summary>
        /// Only the first owner in the given collection is unlinked and recreated; with no owner
        /// there, nothing happens.
        /// </summary>
        private async Task ClearDocumentIdInCollection(IRegistryPersistence registryPersistence, IEnumerable<RegistryEntry> currentBackendIdOwner, string collectionId, CancellationToken cToken)
        {
            var entryWithDocumentInCollection = currentBackendIdOwner.FirstOrDefault(e => e.CollectionId == collectionId);
            if (entryWithDocumentInCollection != null)
            {
                await registryPersistence.UnlinkFromBackendAndReCreateAsync(entryWithDocumentInCollection.Id, cToken);
            }
        }

        private async Task UpdateDocumentsInOtherCollections(IRegistryPersistence registryPersistence, IEnumerable<RegistryEntry> currentBackendIdOwner, RegistryEntry changedEntry, CancellationToken cToken)
        {
            // Each owner in another collection takes the changed checksum, type, change type,
            // status and name, then is persisted under a unique name in case the new name clashes
            // there.
            foreach (var entry in currentBackendIdOwner.Where(e => e.CollectionId != changedEntry.CollectionId))
            {
                entry.Checksum = changedEntry.Checksum;
                entry.FileType = changedEntry.FileType;
                entry.ChangeType = changedEntry.ChangeType;
                entry.Status = changedEntry.Status;
                entry.Rename(changedEntry.FileName);
                await UpdateWithUniqueNameAsync(registryPersistence, entry, cToken);
            }
        }
    }
}
