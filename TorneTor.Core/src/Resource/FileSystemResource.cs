/*
 * Each public operation changes the registry through an IRegistryPersistence and moves or deletes
 * the matching file or directory below the sync root with IFileUtils. Renames and moves of folders
 * re-root the stored paths of every child, so the registry keeps matching the disk tree. Merging,
 * moving and renaming call one another through the persistence-taking overloads, so a whole merge
 * stays inside the caller's transaction. Missing files or folders on disk are skipped, and the
 * registry is still updated.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource;

/// <summary>
/// The local side of deletes, moves and renames: the file or folder below the sync root and its
/// registry entries (a folder's children included) change together. Overloads without a
/// persistence run in a transaction of their own.
/// </summary>
public class FileSystemResource : IFileSystemResource
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(FileSystemResource));

    private readonly IDbExecutor _dbExecutor;
    private readonly IFileUtils _fileUtils;
    private readonly IRegistryPersistenceResource _registryPersistenceResource;

    public FileSystemResource(IDbExecutor dbExecutor, IFileUtils fileUtils, IRegistryPersistenceResource registryPersistenceResource)
    {
        _dbExecutor = dbExecutor;
        _fileUtils = fileUtils;
        _registryPersistenceResource = registryPersistenceResource;
    }

    public Task DeleteEntryAsync(IRegistryPersistence persistence, RegistryEntry entry, CancellationToken cToken)
    {
        // Tenants, collections and folders go through folder deletion, which also removes the
        // entries below them; documents and every other type are treated as files.
        return entry.FileType.IsDirectoryRepresentation()
            ? this.DeleteFolderAsync(persistence, entry, cToken)
            : this.DeleteFileAsync(persistence, entry, cToken);
    }

    /// <summary>
    /// The entry keeps its name below the new parent.
    /// </summary>
    public Task MoveEntryAsync(IRegistryPersistence persistence, RegistryEntry entry, RegistryEntry newParent, CancellationToken cToken)
    {
        return this.MoveBelowParentAsync(persistence, entry, newParent, entry.FileName, cToken);
    }

    public async Task MoveFileAsync(IRegistryPersistence registryPersistence, RegistryEntry fileEntry, string targetEntryId, CancellationToken cToken)
    {
        // The target is read through the caller's persistence, so the lookup and the move share
        // one transaction.
        var targetEntry = await registryPersistence.LoadByIdAsync(targetEntryId, cToken);
        await this.MoveEntryAsync(registryPersistence, fileEntry, targetEntry, cToken);
    }

    public Task MoveFileAsync(RegistryEntry fileEntry, string targetEntryId, CancellationToken cToken)
    {
        // The executor opens a new transaction and hands its persistence to the overload that does
        // the work.
        return _dbExecutor.TransactionalAsync<IRegistryPersistence>((registryPersistence, token) =>
            this.MoveFileAsync(registryPersistence, fileEntry, targetEntryId, token), cToken);
    }

    public async Task DeleteFileAsync(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, CancellationToken cToken)
    {
        var fullPath = registryEntry.GetFullPath();
        // The disk file is deleted only when it is present; the registry entry is dropped either
        // way.
        if (_fileUtils.FileExists(fullPath))
        {
            _fileUtils.DeleteFile(fullPath);
        }

        // The entry goes after the disk file, so if the file deletion throws, the entry stays.
        await _registryPersistenceResource.DeleteEntryAsync(registryPersistence, registryEntry, cToken);
        _logger.Debug($"Deleted document {registryEntry.LogName}.");
    }

    public Task DeleteFileAsync(RegistryEntry registryEntry, CancellationToken cToken)
    {
        return _dbExecutor.TransactionalAsync<IRegistryPersistence>((registryPersistence, token) =>
            this.DeleteFileAsync(registryPersistence, registryEntry, token), cToken);
    }

    public Task DeleteFolderAsync(RegistryEntry registryEntry, CancellationToken cToken)
    {
        return _dbExecutor.TransactionalAsync<IRegistryPersistence>((registryPersistence, token) =>
            this.DeleteFolderAsync(registryPersistence, registryEntry, token), cToken);
    }

    /// <summary>
    /// The folder goes from disk with all it holds; then the entries below it and its own.
    /// </summary>
    public async Task DeleteFolderAsync(IRegistryPersistence persistence, RegistryEntry registryEntry, CancellationToken cToken)
    {
        var fullPath = registryEntry.GetFullPath();
        if (_fileUtils.DirectoryExists(fullPath))
        {
            // The directory is deleted recursively, so everything on disk below it goes in one
            // step.
            _fileUtils.DeleteDirectory(fullPath, true, cToken);
        }

        // Children are looked up by the folder's path rather than its id and deleted one by one
        // before the folder's own entry.
        foreach (var child in await persistence.GetAllChildEntriesAsync(registryEntry.FilePath, cToken))
        {
            await persistence.DeleteRegistryAsync(child.Id, cToken);
        }

        await _registryPersistenceResource.DeleteEntryAsync(persistence, registryEntry, cToken);
        _logger.Debug($"Deleted folder {registryEntry.LogName}.");
    }

    /// <summary>
    /// The registry takes the server's dates, size and version; a file on disk takes the dates too.
    /// A server name that differs from the entry's renames the file and its entry first.
    /// </summary>
    public Task UpdateMetadataAsync(IDocumentBasicMetadata documentMetadata, RegistryEntry fileRegistry, CancellationToken cToken)
    {
        // A missing date becomes the default value of its type in the registry, while the file
        // times below receive the original nullable values.
        var versionDate = documentMetadata.VersionDate.GetValueOrDefault();
        var creationDate = documentMetadata.UploadDate.GetValueOrDefault();

        return _dbExecutor.ExecuteAsync<IRegistryPersistence>(async (registryPersistence, token) =>
        {
            var name = documentMetadata.CleanName();
            // The rename runs first, so the file and entry already carry the server's name when
            // the metadata is written.
            if (name != fileRegistry.FileName)
            {
                await this.RenameAsync(registryPersistence, fileRegistry, name, token);
            }

            await registryPersistence.UpdateMetadataAsync(fileRegistry.Id, versionDate, creationDate, documentMetadata.Size, token);
            // The checksum is kept as it is, the version comes from the server, and the status is
            // set to NONE, which clears any error bits.
            await registryPersistence.UpdateEntryByIdAsync(fileRegistry.Id, fileRegistry.Checksum, documentMetadata.Version, RegistryStatus.NONE, token);

            // The path is read after any rename, so the times go to the file under its new name.
            var fullPath = fileRegistry.GetFullPath();
            if (_fileUtils.FileExists(fullPath))
            {
                _fileUtils.SetFileTime(fullPath, documentMetadata.UploadDate, documentMetadata.VersionDate);
            }
        }, cToken);
    }

    public async Task RenameOrMergeFolder(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, string newName, CancellationToken cToken)
    {
        // Only a directory-type sibling with a different id counts; a document of the same name
        // does not cause a merge.
        var sameNamedSibling = (await registryPersistence.LoadByNameAndParentIdAsync(newName, registryEntry.ParentId, cToken))
            .FirstOrDefault(o => o.Id != registryEntry.Id && o.FileType.IsDirectoryRepresentation());
        if (sameNamedSibling != null)
        {
            _logger.Debug($"Merging folder {registryEntry.LogName} into {sameNamedSibling.LogName}.");
            // The merge deletes the source folder, so no rename follows.
            await this.MergeFolderAsync(registryPersistence, registryEntry, sameNamedSibling, cToken);
            return;
        }

        await this.RenameAsync(registryPersistence, registryEntry, newName, cToken);
    }

    public async Task MoveFolderAsync(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, string newParentId, string newName, CancellationToken cToken)
    {
        var newParent = await registryPersistence.LoadByIdAsync(newParentId, cToken);
        await this.MoveFolderAsync(registryPersistence, registryEntry, newParent, newName, cToken);
    }

    /// <summary>
    /// Below the same parent only the name changes.
    /// </summary>
    public Task MoveFolderAsync(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, RegistryEntry newParent, string newName, CancellationToken cToken)
    {
        if (registryEntry.ParentId == newParent.Id)
        {
            // Same parent and same name means nothing changes and nothing is written.
            return registryEntry.FileName == newName
                ? Task.CompletedTask
                : this.RenameAsync(registryPersistence, registryEntry, newName, cToken);
        }

        return this.MoveBelowParentAsync(registryPersistence, registryEntry, newParent, newName, cToken);
    }

    public Task MoveFolderInRegistryAsync(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, RegistryEntry newParent, string newName, CancellationToken cToken)
    {
        return this.MoveFolderAsync(registryPersistence, registryEntry, newParent, newName, cToken);
    }

    /// <summary>
    /// Each child goes below the target (a folder of the same name there is merged in turn); the
    /// emptied folder is deleted.
    /// </summary>
    public async Task MergeFolderAsync(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, RegistryEntry targetRegistry, CancellationToken cToken)
    {
        foreach (var child in await registryPersistence.LoadByParentIdAsync(registryEntry.Id, cToken))
        {
            // Only directory children look for a same-named directory below the target; documents
            // are always moved. Example: source A holds folder X and file f, target B holds folder
            // X, so A/X is merged into B/X and f is moved into B.
            var sameNamedTarget = child.FileType.IsDirectoryRepresentation()
                ? (await registryPersistence.LoadByNameAndParentIdAsync(child.FileName, targetRegistry.Id, cToken))
                    .FirstOrDefault(o => o.FileType.IsDirectoryRepresentation())
                : null;
            if (sameNamedTarget != null)
            {
                await this.MergeFolderAsync(registryPersistence, child, sameNamedTarget, cToken);
            }
            else
            {
                await this.MoveEntryAsync(registryPersistence, child, targetRegistry, cToken);
            }
        }

        // By this point every child has been merged or moved, so this removes the folder on disk
        // and its own entry.
        await this.DeleteFolderAsync(registryPersistence, registryEntry, cToken);
    }

    public Task RenameEntryAsync(Action<RegistryEntry> onAfterRegistryRenamed, RegistryEntry fileRegistry, string newName, CancellationToken cToken)
    {
        return _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (registryPersistence, token) =>
        {
            // The old path is read before Rename changes the entry, because the children are found
            // under it.
            var oldPath = fileRegistry.FilePath;
            fileRegistry.Rename(newName);
            await _registryPersistenceResource.UpdateWithUniqueNameAsync(registryPersistence, fileRegistry, token);
            if (fileRegistry.FileType.IsDirectoryRepresentation())
            {
                // Children stored under the old path are re-rooted to the new one.
                await registryPersistence.MoveChildrenAsync(oldPath, fileRegistry.FilePath, token);
            }

            // The callback gets the renamed entry while the transaction is still open; this method
            // itself moves nothing on disk.
            onAfterRegistryRenamed(fileRegistry);
        }, cToken);
    }

    /// <summary>
    /// Below a tenant an entry keeps its collection; elsewhere it takes the new parent's.
    /// </summary>
    private Task MoveBelowParentAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, RegistryEntry newParent, string name, CancellationToken cToken)
    {
        // Example: an entry of collection C moved below a tenant keeps C, while below a folder of
        // collection D it takes D.
        var collectionId = newParent.FileType == RegistryType.TENANT ? entry.CollectionId : newParent.CollectionId;
        _logger.Debug($"Moving {entry.LogName} below {newParent.LogName}.");
        return _registryPersistenceResource.MoveBelowParentAsync(registryPersistence, entry, newParent, name, collectionId, cToken);
    }

    private async Task RenameAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, string newName, CancellationToken cToken)
    {
        // The old path is kept for re-rooting the children and for finding the item on disk.
        var oldPath = entry.FilePath;
        entry.Rename(newName);
        await _registryPersistenceResource.UpdateWithUniqueNameAsync(registryPersistence, entry, cToken);
        if (entry.FileType.IsDirectoryRepresentation())
        {
            await registryPersistence.MoveChildrenAsync(oldPath, entry.FilePath, cToken);
        }

        // The old full path has to be built from the saved path, because the entry already holds
        // the new name.
        var oldFullPath = DataPathUtils.GetFullPath(oldPath);
        var newFullPath = entry.GetFullPath();
        // The disk is changed only after the registry; if neither a folder nor a file exists at
        // the old place, only the registry changes.
        if (entry.FileType.IsDirectoryRepresentation() && _fileUtils.DirectoryExists(oldFullPath))
        {
            _fileUtils.MoveDirectory(oldFullPath, newFullPath);
        }
        else if (_fileUtils.FileExists(oldFullPath))
        {
            _fileUtils.MoveFile(oldFullPath, newFullPath);
        }

        _logger.Debug($"Renamed {Obfuscator.Path(oldPath)} to {entry.LogName}.");
    }
}
