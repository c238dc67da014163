/*
 * Mirrors the server-side children of one registry entry into the local registry. FetchAsync
 * stores the entry in _entry, which every helper reads. For a tenant, LoadContentFromServer stores
 * its collections and top-level folders. For a folder or collection, it stores the subfolders and
 * then the documents, batch by batch. Each group is written in its own database transaction
 * against a parent entry reloaded inside that transaction, and a missing parent makes the write a
 * no-op. Existing entries are not duplicated, hidden locations are filtered out, and a known
 * document found under another parent is moved to the new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model;
using TorneTor.Model.Folder;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using TorneTor.Utils.Fetcher;
using log4net;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Model.Registry;
using TorneTor.FileSystem.Util;
using TorneTor.Resource;

namespace TorneTor.FileSystem.Fetch;

/// <summary>
/// Dependencies arrive through the primary constructor and are copied into readonly fields. The
/// fetch itself is started through the AFetchOperation base, which calls FetchAsync.
/// </summary>
public class FolderChildrenFetchToRegistryOperation(
    IDocumentsRestClient documentsRestClient,
    IFoldersRestClient foldersRestClient,
    ICollectionsRestClient collectionsRestClient,
    IRegistryPersistenceResource registryPersistenceResource,
    IDbExecutor dbExecutor,
    IFileSystemResource fileSystemResource) : AFetchOperation<RegistryEntry>, IFolderChildrenFetchToRegistryOperation
{ 
    private static readonly ILog _logger = LogManager.GetLogger(typeof(FolderChildrenFetchToRegistryOperation));
    private readonly IDbExecutor _dbExecutor = dbExecutor;
    private readonly IFileSystemResource _fileSystemResource = fileSystemResource;
    private readonly ICollectionsRestClient _collectionsRestClient = collectionsRestClient;
    private readonly IRegistryPersistenceResource _registryPersistenceResource = registryPersistenceResource;
    private readonly IDocumentsRestClient _documentsRestClient = documentsRestClient;
    private readonly IFoldersRestClient _foldersRestClient = foldersRestClient;
    
    /// <summary>
    /// The entry whose children are being fetched. It is set at the start of each FetchAsync and
    /// read by FolderBackendId and every load and store helper.
    /// </summary>
    private RegistryEntry _entry;

    /// <summary>
    /// A collection has no folder backend ID, so the literal "none" is passed instead.
    /// LoadFolderEntryAsync treats "none" like null and resolves the parent by collection ID or
    /// tenant.
    /// </summary>
    private string FolderBackendId => _entry.FileType is RegistryType.Collection ? "none" : _entry.BackendId;

    protected override async Task FetchAsync(RegistryEntry fetchData)
    {
        // Must be assigned before anything reads FolderBackendId or LoadContentFromServer runs.
        _entry = fetchData;
        // Start time for the duration log written in the finally block.
        DateTime startTime = DateTime.UtcNow;

        try
        {
            // The filter below limits this handler to folder entries. For a collection or tenant,
            // the same exception goes on to the later handlers.
            await LoadContentFromServer();
        }
        catch (FolderParentNotFoundException)
        when (_entry.FileType is RegistryType.Folder)
        {
            _logger.ErrorFormat("Folder parent '{0}' cannot be found.", FolderBackendId);
            // The fetch operation cannot succeed if the parent had been deleted (e.g. due to being
            // moved to the recycle bin). To obtain a consistent local state, even if this operation would
            // succeed, we need to remove it from the client nonetheless, so the deletion event can be handled
            // and recovery may successfully happen.
            await _fileSystemResource.DeleteFolderAsync(_entry, CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is, before the general handlers can wrap or log it.
            throw;
        }
        catch (Exception e)
        when (ExceptionUtils.IsConnectionError(e))
        {
            // The original exception is kept as the inner exception of the NotConnectedException.
            throw new NotConnectedException("Connection error while fetching folder children", e);
        }
        catch (Exception e)
        {
            _logger.ErrorFormat(
                "Error while fetching folder or collection content for '{0}' ('{1}'): {2}", FolderBackendId, Obfuscator.Path(_entry.FilePath), e);
            // A bare throw keeps the original stack trace.
            throw;
        }
        finally
        {
            // Runs on success and on every failure, including the path that deletes the folder.
            PerformanceLogUtils.LogDurationIfNeeded(GetType(), startTime);
        }
    }

    private async Task LoadContentFromServer()
    {
        _logger.DebugFormat("Fetching content of {0}...", _entry.LogName);

        // A tenant's children are collections and top-level folders. Any other entry type takes
        // the folder and collection path.
        if (_entry.FileType is RegistryType.TENANT)
        {
            await LoadCollectionsAndSharedFoldersAsync();
        }
        else
        {
            // Subfolders are fetched and stored in one transaction. Documents follow and are
            // stored per batch.
            await LoadFoldersAsync();
            await LoadDocumentsAsync();
        }
    }
    
    /// <summary>
    /// Does nothing for a hidden tenant. Otherwise it stores the syncable, non-hidden collections,
    /// then the top-level folders that do not belong to any syncable collection.
    /// </summary>
    private async Task LoadCollectionsAndSharedFoldersAsync()
    {
        // Check if the tenant is hidden
        var isHidden = await _dbExecutor.InvokeAsync<IHiddenLocationPersistence, bool>(
            (persistence, token) => persistence.IsLocationHiddenAsync(_entry.BackendId, token),
            CancellationToken);

        if (isHidden)
        {
            _logger.Debug($"Skipping collections and shared folders of hidden tenant {_entry.LogName}.");
            return;
        }

        // Every collection of the user. Hidden ones are filtered out only after collectionIds has
        // been built below.
        var allCollections = await _collectionsRestClient.GetCollectionsAsync(_entry.UserId, CancellationToken);

        // Build the set before filtering out hidden collections.
        // Server-prefiltered shared-out folders (translate=true) may belong to skipped collections,
        // e.g. hidden ones. Computing collectionIds from the filtered list would incorrectly treat those
        // folders as shared-outs and skip them, leaving their backend IDs absent from the registry.
        // The metadata update path then deletes the existing registry entry for any absent backend ID.
        var collectionIds = new HashSet<string>(
            allCollections.Where(SyncUtils.CanBeSynced).Select(c => c.Id));

        var collectionsToSync = await this.FilterOutHiddenLocationsAsync(allCollections, CancellationToken);

        await StoreCollectionsAsync(_entry.Id, collectionsToSync);

        // Fetched with FolderFetchParams.TopmostSharedWithSharings, then filtered for hidden
        // folders before storing.
        IEnumerable<Folder> rootFoldersIncludingSharedIn = await _foldersRestClient
            .GetFoldersAsync(FolderFetchParams.TopmostSharedWithSharings(_entry.UserId), CancellationToken);

        var filteredRootFolders = await this.FilterOutHiddenLocationsAsync(rootFoldersIncludingSharedIn, CancellationToken);

        // A folder is stored here only if it has no collection, or its collection ID is not in
        // collectionIds. Example: with collectionIds {C1}, folders in C1 are dropped, while
        // folders in C2 or with no collection are kept.
        await StoreRootFoldersAsync(_entry.Id,
            filteredRootFolders.Where(f => f.Collection is null || !collectionIds.Contains(f.Collection)));
    }

    /// <summary>
    /// Reloads the tenant entry by tenantId inside the transaction. If it no longer exists, the
    /// whole batch is silently skipped. Collections are processed one after another within that
    /// single transaction.
    /// </summary>
    private Task StoreCollectionsAsync(string tenantId, IEnumerable<Collection> collections)
    {
        return _dbExecutor.TransactionalAsync<IRegistryPersistence, IUserGroupPersistence>(
            async (registryPersistence, userGroupPersistence, token) =>
            {
                var parentEntry = await registryPersistence.LoadByIdAsync(tenantId, token);
                if (parentEntry is not null)
                {
                    foreach (Collection collection in collections)
                    {
                        await EnsureCollectionExistsAsync(
                            registryPersistence, userGroupPersistence, parentEntry, collection);
                    }
                }
            }, CancellationToken);
    }

    /// <summary>
    /// Same pattern as StoreCollectionsAsync: tenant reloaded inside one transaction, silent skip
    /// if it is gone, folders handled in order.
    /// </summary>
    private Task StoreRootFoldersAsync(string tenantId, IEnumerable<Folder> folders)
    {
        return _dbExecutor.TransactionalAsync<IRegistryPersistence, IUserGroupPersistence>(
            async (registryPersistence, userGroupPersistence, token) =>
            {
                var parentEntry = await registryPersistence.LoadByIdAsync(tenantId, token);
                if (parentEntry is not null)
                {
                    foreach (Folder folder in folders)
                    {
                        await EnsureFolderExistsAsync(registryPersistence, userGroupPersistence, parentEntry, folder);
                    }
                }
            }, CancellationToken);
    }

    /// <summary>
    /// The action fetches the documents of the current folder or collection and raises
    /// OnBatchFetchedAsync for each batch. The handler is attached before FetchAsync starts so that
    /// no batch is missed.
    /// </summary>
    private Task LoadDocumentsAsync()
    {
        FetchDocumentsInFolderOrCollectionAction action = new(_documentsRestClient, _entry, FolderBackendId);

        action.OnBatchFetchedAsync += OnDocumentBatchFetchedAsync;
        
        return action.FetchAsync(CancellationToken);
    }

    /// <summary>
    /// Takes the entry and folder backend ID from the batch result rather than from _entry.
    /// </summary>
    private Task OnDocumentBatchFetchedAsync(FolderCollectionFetchResult fetchResult, CancellationToken cToken)
    {
        return StoreDocumentsAsync(fetchResult.Entry.UserId, fetchResult.Entry.CollectionId, fetchResult.FolderBackendId, fetchResult.Documents);
    }
    
    /// <summary>
    /// Each batch gets its own transaction. The parent is resolved by LoadFolderEntryAsync, and a
    /// missing parent drops the batch. Documents whose backend IDs are already registered under
    /// that parent are skipped before EnsureDocumentExistsAsync runs, so refetching a batch adds
    /// nothing.
    /// </summary>
    private Task StoreDocumentsAsync(string userId, string collectionId, string folderId, IList<DocumentSyncMetadata> documents)
    {
        return _dbExecutor.TransactionalAsync<IRegistryPersistence, IUserGroupPersistence>(async (registryPersistence, userGroupPersistence, token) =>
        {
            RegistryEntry parentEntry = await LoadFolderEntryAsync(registryPersistence, userId, collectionId, folderId, token);
            if (parentEntry is null)
            {
                return;
            }

            // Avoid storing the same document multiple times.
            IEnumerable<string> existingDocumentBackendIds
                = await registryPersistence.GetBackendIdsForParentAsync(parentEntry.Id, RegistryType.Document, token);
            var existingDocuments = new HashSet<string>(existingDocumentBackendIds);
            // Lazy filter, evaluated during the loop against the set loaded before the loop
            // started.
            var filteredDocuments = documents.Where(d => !existingDocuments.Contains(d.Id));

            foreach (DocumentSyncMetadata document in filteredDocuments)
            {
                await EnsureDocumentExistsAsync(
                    registryPersistence, userGroupPersistence, parentEntry, document);
            }
        }, CancellationToken);
    }

    private async Task LoadFoldersAsync()
    {
        // GetFoldersAsync returns an empty list when the folder is forbidden or its parent is
        // missing. In that case the store step runs with nothing to add.
        IEnumerable<Folder> folders = await GetFoldersAsync(_entry.UserId, _entry.CollectionId, FolderBackendId);
        folders = await this.FilterOutHiddenLocationsAsync(folders, CancellationToken);
        await StoreFoldersAsync(_entry.UserId, _entry.CollectionId, FolderBackendId, folders);
    }

    private Task StoreFoldersAsync(string userId, string collectionId, string folderId, IEnumerable<Folder> folders)
    {
        return _dbExecutor.TransactionalAsync<IRegistryPersistence, IUserGroupPersistence>(async (registryPersistence, userGroupPersistence, token) =>
        {
            RegistryEntry parentEntry = await LoadFolderEntryAsync(registryPersistence, userId, collectionId, folderId, token);
            if (parentEntry is not null)
            {
                foreach (Folder folder in folders)
                {
                    await EnsureFolderExistsAsync(registryPersistence, userGroupPersistence, parentEntry, folder);
                }
            }
        }, CancellationToken);
    }

    /// <summary>
    /// Maps the IDs to a parent entry. Example: folderId "f1" gives the folder lookup by "f1".
    /// "none" with collectionId "c1" gives the collection with backend ID "c1". "none" or null with
    /// a null collectionId gives the user's tenant.
    /// </summary>
    private Task<RegistryEntry> LoadFolderEntryAsync(IRegistryPersistence registryPersistence, string userId, string collectionId, string folderId, CancellationToken cToken)
    {
        if (folderId is null or "none")
        {
            if (collectionId is null)
            {
                return registryPersistence.LoadTenantForUserAsync(userId, cToken);
            }

            return registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
        }

        return registryPersistence.LoadFolderByIdAsync(folderId, cToken);
    }

    /// <summary>
    /// Looks the document up by backend ID in the root branch of the parent, not only under the
    /// parent itself. A new document is created unless its cleaned name is ignored or too long. A
    /// known one is left alone, or moved when it sits under another parent and has no pending move.
    /// </summary>
    private async Task EnsureDocumentExistsAsync(IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence, RegistryEntry parent, DocumentSyncMetadata document)
    {
        RegistryEntry entry = await _registryPersistenceResource.FindEntryInRootBranchOfAsync(registryPersistence, document.Id, parent, CancellationToken);
        if (entry is null)
        {
            // The cleaned name, not the raw server name, is what the ignore and length checks
            // test.
            string cleanedNameOfDocument = FileNameUtils.CleanName(document);
            if (FileNameUtils.IsIgnored(cleanedNameOfDocument))
            {
                _logger.Debug($"Won't fetch document '{Obfuscator.Path(cleanedNameOfDocument)}' ('{document.Id}') because its name is matching the ignored pattern.");
                return;
            }

            if (FileNameUtils.NameTooLong(cleanedNameOfDocument))
            {
                _logger.Debug($"Won't fetch document '{Obfuscator.Path(cleanedNameOfDocument)}' ('{document.Id}') because its name exceeds the maximum allowed file name length.");
                return;
            }
        
            await CreateDocumentEntryAsync(registryPersistence, userGroupPersistence, parent, document);
        }
        else
        {
            // Same parent means the registry already matches the server. An entry marked
            // Moved has a pending move that must not be overridden here.
            if (entry.ParentId == parent.Id)
            {
                _logger.Warn($"Won't store document {entry.LogName} as it already exists in the registry.");
            } 
            else if (entry.ChangeType.HasFlag(RegistryChangeType.Moved))
            {
                _logger.Warn($"Won't store document {entry.LogName} as it already exists and has been marked for move.");
            }
            else
            {
                // The entry lives under a different parent without a pending move, so the
                // server-side move is applied locally.
                await HandleDocumentMovedDuringFetchAsync(registryPersistence, entry, parent, document);
            }
        }
    }
    
    /// <summary>
    /// Looks up all registry entries with this backend ID but checks only the first. Unlike
    /// documents, a folder found elsewhere is never moved here; each existing-entry branch only
    /// logs a warning.
    /// </summary>
    private async Task EnsureFolderExistsAsync(IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence, RegistryEntry parent, Folder folder)
    {
        // Materialized once so that FirstOrDefault and the index below read the same snapshot.
        var existingEntries = (await registryPersistence.LoadByBackendIdAsync(folder.Id, CancellationToken)).ToArray();

        RegistryEntry existingEntry = existingEntries.FirstOrDefault();
        if (existingEntry is null)
        {
            // Don't create an entry for a folder that cannot be synced anyway
            if (!SyncUtils.CanBeSynced(folder))
            {
                _logger.Debug($"Won't fetch folder '{Obfuscator.Path(FileNameUtils.CleanName(folder))}' ('{folder.Id}') because it cannot be synced. Its name is likely invalid.");
                return;
            }

            await CreateFolderEntryAsync(registryPersistence, userGroupPersistence, parent, folder);
            return;
        }

        if (existingEntries[0].ParentId == parent.Id)
        {
            _logger.Warn($"Won't store folder {existingEntries[0].LogName} again as it already exists in the registry below parent {parent.LogName}.");
        } 
        else if (existingEntries[0].ChangeType.HasFlag(RegistryChangeType.Moved))
        {
            _logger.Warn($"Won't store folder {existingEntries[0].LogName} as it already exists below parent {existingEntries[0].ParentId} but has been marked for move.");
        }
        else
        {
            _logger.Warn($"Won't store folder {existingEntries[0].LogName} as it already exists locally at a different location. It should be moved via timeline events.");
        }
    }

    private async Task EnsureCollectionExistsAsync(IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence, RegistryEntry parent, Collection collection)
    {
        // The lookup is by backend ID across the registry. An existing collection is never updated
        // or moved.
        RegistryEntry entry = await registryPersistence.LoadCollectionByBackendIdAsync(collection.Id, CancellationToken);
        if (entry is not null)
        {
            _logger.Debug($"Won't fetch collection {entry.LogName} because it already exists in the registry.");
            return;
        }
        
        // Otherwise, creating a new entry for a collection that cannot be synced anyway generates a sqlite constraint error
        if (!SyncUtils.CanBeSynced(collection))
        {
            _logger.Debug($"Won't fetch collection '{Obfuscator.Path(FileNameUtils.CleanName(collection))}' ('{collection.Id}') because it cannot be synced.");
            return;
        }

        await CreateCollectionEntryAsync(registryPersistence, userGroupPersistence, parent, collection);
    }
    
    /// <summary>
    /// Returns an empty list for a forbidden folder or a missing parent. Any other exception
    /// propagates to the handlers in FetchAsync.
    /// </summary>
    private async Task<IEnumerable<Folder>> GetFoldersAsync(string userId, string collectionId, string folderId)
    {
        try
        {
            return await _foldersRestClient.GetFoldersAsync(FolderFetchParams.AllInFolderAndCollectionWithSharings(userId, collectionId, folderId), CancellationToken);
        }
        catch (ForbiddenException)
        {
            _logger.WarnFormat("Cannot access folder '{0}'.", folderId);
            // If we cannot access the folder, we will treat it as empty.
        }
        catch (FolderParentNotFoundException)
        {
            _logger.WarnFormat("Cannot find folder parent '{0}'.", folderId);
            // If we cannot find the folder parent, we will treat it as empty.
        }

        // Reached only after one of the two handlers above.
        return [];
    }

    private Task<RegistryEntry> CreateDocumentEntryAsync(IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence,RegistryEntry parent, DocumentSyncMetadata document)
    {
        // Argument order for the resource is parent then document.
        return _registryPersistenceResource.CreateDocumentEntryAsync(
            registryPersistence,
            userGroupPersistence,
            parent,
            document,
            CancellationToken);
    }

    /// <summary>
    /// The resource method takes the folder before the parent entry, the reverse of this wrapper's
    /// parameters.
    /// </summary>
    private Task CreateFolderEntryAsync(
        IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence, RegistryEntry parentEntry, Folder folder)
    {
        return _registryPersistenceResource.CreateFolderEntryAsync(
            registryPersistence,
            userGroupPersistence,
            folder,
            parentEntry,
            CancellationToken);
    }
    
    /// <summary>
    /// As with folders, the resource method takes the collection before the parent entry.
    /// </summary>
    private Task CreateCollectionEntryAsync(IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence, RegistryEntry parent, Collection collection)
    {
        return _registryPersistenceResource.CreateCollectionEntryAsync(
            registryPersistence,
            userGroupPersistence,
            collection,
            parent,
            CancellationToken);
    }

    /// <summary>
    /// Handles a document that was moved to other folder within the same collection without being recognized by the client.
    /// This is implemented as the fetch operation is part of the client maintenance workflow and aims to repair an inconsistent local state.
    /// Therefore, the unrecognized move will be now handled manually instead of by a delayed sync action.
    /// </summary>
    /// <param name="registryPersistence">The registry persistence to be used.</param>
    /// <param name="documentEntry">The registry entry of the document that was already known.</param>
    /// <param name="parent">The registry entry of the new folder the document was moved to.</param>
    /// <param name="document">The document metadata as fetched from the server.</param>
    private async Task HandleDocumentMovedDuringFetchAsync(IRegistryPersistence registryPersistence, RegistryEntry documentEntry, RegistryEntry parent, DocumentSyncMetadata document)
    {
        // Both lock checks run before any change, so either the move and the de-uniquify both
        // proceed or neither does.
        _logger.Debug($"Document {documentEntry.LogName} exists in the registry but under parent '{documentEntry.ParentId}' and not {parent.LogName} as indicated by the fetch. Document will be moved to new parent.");

        // First, check if the document is currently used, otherwise the move will not work and later recovery attempts will fail as well.
        if (TestFileLock.IsEntryLockedForMoveOrRename(documentEntry))
        {
            _logger.Warn($"Document {documentEntry.LogName} cannot be moved below new parent '{documentEntry.ParentId}' as the file is currently in use.");
            return;
        }

        // Second, check if the de-uniquified name-conflicting document can be restored.
        RegistryEntry entryToDeUniquify =
            await _registryPersistenceResource.FindNameConflictingSiblingEntryAsync(registryPersistence, documentEntry, CancellationToken);
        if (TestFileLock.IsEntryLockedForMoveOrRename(entryToDeUniquify))
        {
            _logger.Warn($"Move or rename of file would resolve a name conflict of conflict partner {entryToDeUniquify.LogName} but we cannot rename the file as it is currently locked");
            return;
        }
        
        // The document is moved under its cleaned server name and keeps its current collection ID.
        await _registryPersistenceResource.MoveBelowParentAsync(
            registryPersistence, documentEntry, parent, FileNameUtils.CleanName(document), documentEntry.CollectionId, CancellationToken);

        // Runs after the move, once the document no longer sits in the old folder next to its
        // conflict partner.
        if (entryToDeUniquify is not null)
        {
            await _registryPersistenceResource.DeUniquifyEntryAsync(registryPersistence, entryToDeUniquify, CancellationToken);
        }
    }

    /// <summary>
    /// Returns the input unchanged when it is empty, with no database call, or when none of its IDs
    /// are hidden. Otherwise it logs the hidden ones and returns the rest. Example: IDs A, B, C
    /// with B hidden gives a log of one location and returns [A, C].
    /// </summary>
    private async Task<IEnumerable<T>> FilterOutHiddenLocationsAsync<T>(IEnumerable<T> locations, CancellationToken cToken)
        where T : IRemoteLocationData
    {
        if (!locations.Any())
        {
            return locations;
        }

        // Materialized so the database query receives a fixed list of IDs.
        var childBackendIds = locations.Select(location => location.Id).ToList();
        IEnumerable<string> hiddenBackendIds = await _dbExecutor.InvokeAsync<IHiddenLocationPersistence, IEnumerable<string>>(
            (persistence, token) => persistence.GetHiddenLocationIdsAmongAsync(childBackendIds, token),
            cToken);

        var hiddenBackendIdSet = hiddenBackendIds.ToHashSet();
        if (hiddenBackendIdSet.Count == 0)
        {
            return locations;
        }

        var hiddenLogNames = locations
            .Where(location => hiddenBackendIdSet.Contains(location.Id))
            .Select(location => location.LogName);
        _logger.Debug($"Filtered {hiddenBackendIdSet.Count} hidden location(s):\n- {string.Join("\n- ", hiddenLogNames)}");

        // ToArray fixes the result so later enumeration does not rerun the filter.
        return locations.Where(location => !hiddenBackendIdSet.Contains(location.Id)).ToArray();
    }
}
