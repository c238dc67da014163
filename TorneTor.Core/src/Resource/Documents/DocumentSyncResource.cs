/*
 * Turns a remote document's metadata into a local registry entry and placeholder under a given
 * parent, and handles related document tasks. SyncDocumentAsync filters out long or ignored names,
 * reuses an entry already registered under the same parent, and suppresses documents whose parent
 * location is hidden. For any other document it creates the entry, applies the metadata and,
 * unless a file is already on disk, creates a placeholder, pins it when the parent is pinned and
 * checks its integrity. Every database call goes through _dbExecutor, which supplies a persistence
 * object and token to a lambda. Other members test folder and collection membership, delete an
 * entry only when it is unlocked and has no pending local changes, and store a new checksum once a
 * file is hydrated.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Resource.Integrity;
using TorneTor.Service.Status;
using TorneTor.Service.Transfer;
using log4net;
using Ninject;


namespace TorneTor.Resource.Documents;

public class DocumentSyncResource : IDocumentSyncResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentSyncResource));
    private readonly IFileSystemResource _fileSystemResource;
    private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly IDbExecutor _dbExecutor;
    private readonly IFilePinResource _filePinResource;
    private readonly IRegistryPersistenceResource _registryPersistenceResource;
    private readonly FileSystem.Util.IHashingUtils _hashingUtils;
    private readonly FileSystem.Util.IFileUtils _fileUtils;
    private readonly IRegistryEntryResource _registryEntryResource;
    private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;

    [Inject]
    public DocumentSyncResource(IDocumentRestClient documentRestClient, IFoldersRestClient foldersRestClient, IFileTransferService fileTransferService, IFileSystemResource fileSystemResource, ISyncCustomShellStatusService syncCustomShellStatusService, IPlaceholderResource placeholderResource, IDbExecutor dbExecutor, IFilePinResource filePinResource, IRegistryPersistenceResource registryPersistenceResource, FileSystem.Util.IFileUtils fileUtils, IRegistryEntryResource registryEntryResource, IPlaceholderIntegrityResource placeholderIntegrityResource, FileSystem.Util.IHashingUtils hashingUtils)
    {
        _fileSystemResource = fileSystemResource;
        _syncCustomShellStatusService = syncCustomShellStatusService;
        _placeholderResource = placeholderResource;
        _dbExecutor = dbExecutor;
        _filePinResource = filePinResource;
        _registryPersistenceResource = registryPersistenceResource;
        _fileUtils = fileUtils;
        _registryEntryResource = registryEntryResource;
        _placeholderIntegrityResource = placeholderIntegrityResource;
        _hashingUtils = hashingUtils;
    }

    /// <summary>
    /// Returns null when the document is filtered out, suppressed or its parent is missing, and
    /// returns the stored entry unchanged when one exists. Because the lookup for an existing entry
    /// runs before the ignore and visibility checks, an entry that is already registered is
    /// returned even if its name now matches the ignored pattern or its parent is hidden.
    /// </summary>
    public async Task<RegistryEntry> SyncDocumentAsync<T>(string parentId, T documentMetadata, CancellationToken cToken) where T : IDocumentBasicMetadata, IDocumentLockMetadata, IDocumentLinkMetadata
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parentId);
        ArgumentNullException.ThrowIfNull(documentMetadata);

        //filter documents with names too long
        if (FileSystem.Util.FileNameUtils.NameTooLong(FileSystem.Util.FileNameUtils.CleanName(documentMetadata)))
        {
            _logger.DebugFormat("Document {0} will not be synced. Its name exceeds maximum allowed file name length.", documentMetadata.LogName);
            return null;
        }

        // A match needs both the backend id and the parent id, so the same document under another
        // parent is not found and gets its own entry.
        var existingEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) =>
            p.LoadByBackendIdAndParentIdAsync(documentMetadata.Id, parentId, token), cToken);
        if (existingEntry != null)
        {
            _logger.DebugFormat("Document {0} already exists at target location.", existingEntry.LogName);
            return existingEntry;
        }

        // Skip documents whose names match the ignored naming pattern
        if (FileSystem.Util.FileNameUtils.IsIgnored(FileSystem.Util.FileNameUtils.CleanName(documentMetadata)))
        {
            _logger.DebugFormat("Document {0} will not be synced. Its name matches the ignored naming pattern.", documentMetadata.LogName);
            return null;
        }

        // Suppress remote documents whose parent location has curated visibility
        var shouldSuppress = await ShouldSuppressDocumentAsync(parentId, cToken);
        if (shouldSuppress)
        {
            _logger.DebugFormat("Document {0} will not be synced. Its parent location has curated visibility.", documentMetadata.LogName);
            return null;
        }

        // A null result here means the parent's registry row could not be loaded.
        var documentEntry = await CreateDocumentEntryAsync(parentId, documentMetadata, cToken);
        if (documentEntry == null)
        {
            return null;
        }

        // Metadata is applied before the file-exists check, so the entry receives it even when no
        // placeholder is created.
        await _fileSystemResource.UpdateMetadataAsync(documentMetadata, documentEntry, cToken);

        // When a file already exists at the entry's path, placeholder creation, pinning and the
        // integrity check are skipped, but the shell status is still refreshed.
        if (_fileUtils.Exists(documentEntry))
        {
            _syncCustomShellStatusService.UpdateSyncStatusById(documentEntry.Id, "SyncDocumentAsync");
            _logger.Warn($"Not creating placeholder for document '{documentEntry.FilePath}' because it already exists in file system.");
            return documentEntry;
        }

        // Pinning and the integrity check run only after the placeholder exists, and the shell
        // status update comes last.
        _placeholderResource.CreatePlaceholderForEntry(documentEntry);
        await _filePinResource.CheckParentPinnedAndPinAsync(documentEntry, cToken);
        await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(documentEntry, cToken);
        _syncCustomShellStatusService.UpdateSyncStatusById(documentEntry.Id, "SyncDocumentAsync");

        return documentEntry;
    }

    /// <summary>
    /// The parent is loaded by its registry id, but the hidden-location lookup uses the parent's
    /// backend id. A missing parent is not treated as hidden, so the later CreateDocumentEntryAsync
    /// step is the one that returns null for it.
    /// </summary>
    private async Task<bool> ShouldSuppressDocumentAsync(string parentId, CancellationToken cToken)
    {
        // Ask the parent location's curation to decide
        var parentEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) => p.LoadByIdAsync(parentId, token), cToken);
        if (parentEntry == null)
        {
            return false;
        }
        return await _dbExecutor.InvokeAsync<IHiddenLocationPersistence, bool>((p, token) => p.IsLocationHiddenAsync(parentEntry.BackendId, token), cToken);
    }

    /// <summary>
    /// Creation runs inside a single executor call that supplies both the registry persistence and
    /// the user-group persistence to the registry persistence resource.
    /// </summary>
    private async Task<RegistryEntry> CreateDocumentEntryAsync<T>(string parentId, T documentMetadata, CancellationToken cToken) where T : IDocumentBasicMetadata, IDocumentLockMetadata, IDocumentLinkMetadata
    {
        var parentEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) => p.LoadByIdAsync(parentId, token), cToken);
        if (parentEntry != null)
        {
            return await _dbExecutor.InvokeAsync<IRegistryPersistence, IUserGroupPersistence, RegistryEntry>((registryPersistence, userGroupPersistence, token) =>
                _registryPersistenceResource.CreateDocumentEntryAsync(registryPersistence, userGroupPersistence, parentEntry, documentMetadata, token), cToken);
        }
        _logger.Debug("Not creating new document entry as its parent with registry id '" + parentId + "' could not be found.");
        return null;
    }

    /// <summary>
    /// A null Collections or Visible list yields false; documentMetadata itself must not be null.
    /// </summary>
    public bool IsDocumentInCollection(string collectionId, IDocumentSharingMetadata documentMetadata)
    {
        return documentMetadata.Collections?.Visible?.Contains(collectionId) ?? false;
    }

    public bool IsDocumentInFolder(string folderId, IDocumentFolderMetadata documentMetadata)
    {
        // A null Folders list yields false rather than throwing.
        return documentMetadata.Folders?.Contains(folderId) ?? false;
    }

    /// <summary>
    /// Both guards throw TemporaryException before any deletion happens, either when the file
    /// cannot be opened for deletion or when the entry has pending local changes. The caller's
    /// registryPersistence is passed through, so the deletion uses the caller's database context.
    /// </summary>
    public async Task TryDeleteDocumentOrThrowIfChangedAsync(IRegistryPersistence registryPersistence, RegistryEntry documentEntry, CancellationToken cToken)
    {
        if (FileSystem.Util.TestFileLock.IsEntryLockedForDelete(documentEntry))
        {
            throw new Rest.Exceptions.TemporaryException("Could not get handle on file to delete");
        }
        if (await _registryEntryResource.IsLocalChangeAsync(documentEntry, cToken))
        {
            throw new TemporaryException("Cannot delete entry " + documentEntry.LogName + " while it has pending local changes.");
        }
        await _fileSystemResource.DeleteFileAsync(registryPersistence, documentEntry, cToken);
    }
    /// <summary>
    /// Returns false and leaves the entry untouched when no checksum could be computed. The update
    /// passes Synced and ONLINE_ONLY to the persistence call along with the new checksum and
    /// size.
    /// </summary>
    public async Task<bool> MarkDocumentAsHydratedAndRecalculateChecksumAsync(string fullPath, string registryId, long fileSize, CancellationToken cToken)
    {
        // The pattern matches a null hash result, which returns false before any database write.
        if (await _hashingUtils.CalculateSha1HashWithRetryAsync(fullPath, cToken) is not { } checksum)
        {
            return false;
        }

        // fileSize is stored exactly as the caller passes it; it is not measured from the file
        // here.
        await _dbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token) =>
            persistence.UpdateEntryChecksumAndFileSizeByIdAsync(registryId, checksum, fileSize, Model.Registry.RegistryStatus.Synced, Model.Registry.RegistryStatus.ONLINE_ONLY, token), cToken);
        return true;
    }
}
