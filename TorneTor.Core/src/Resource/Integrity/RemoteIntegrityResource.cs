/*
 * Reconciles the local registry with the backend for the direct children of one directory entry. A
 * tenant entry is checked against its collections and top-level shared folders, and any other
 * directory against its folders and documents. Each remote entity is matched to a registry entry
 * by backend id and parent id. With no match it is synced to create one; with a match, its
 * archived status and archived icon overlay are corrected. Collection lookups made while checking
 * folders are cached only for the length of one EnsureIntegrityAsync call.
 */
using System.Diagnostics;
using TorneTor.FileSystem.Fetch;
using TorneTor.FileSystem.Local;
using TorneTor.Model;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Collections;
using TorneTor.Resource.Documents;
using TorneTor.Resource.Folders;
using TorneTor.Resource.Integrity.Utils;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.Integrity;

public class RemoteIntegrityResource : IRemoteIntegrityResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(RemoteIntegrityResource));

    private readonly IDocumentsRestClient _documentsRestClient;
    private readonly IDbExecutor _dbExecutor;
    private readonly IDocumentSyncResource _documentSyncResource;
    private readonly IFoldersRestClient _foldersRestClient;
    private readonly IFolderSyncResource _folderSyncResource;
    private readonly ICollectionsRestClient _collectionsRestClient;
    private readonly ICollectionSyncResource _collectionSyncResource;
    private readonly ICollectionRestClient _collectionRestClient;
    private readonly IIntegrityUtils _integrityUtils;
    private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;

    // Speed up access to collections, which will likely be referenced many, many times
    private readonly Dictionary<string, IRemoteEntityData> _remoteEntityCache = new();

    public RemoteIntegrityResource(IDocumentsRestClient documentsRestClient, IDbExecutor dbExecutor, IDocumentSyncResource documentSyncResource, IFoldersRestClient foldersRestClient, IFolderSyncResource folderSyncResource, ICollectionsRestClient collectionsRestClient, ICollectionSyncResource collectionSyncResource, IIntegrityUtils integrityUtils, ISyncCustomShellStatusService syncCustomShellStatusService, ICollectionRestClient collectionRestClient)
    {
        _documentsRestClient = documentsRestClient;
        _dbExecutor = dbExecutor;
        _documentSyncResource = documentSyncResource;
        _foldersRestClient = foldersRestClient;
        _folderSyncResource = folderSyncResource;
        _collectionsRestClient = collectionsRestClient;
        _collectionSyncResource = collectionSyncResource;
        _integrityUtils = integrityUtils;
        _syncCustomShellStatusService = syncCustomShellStatusService;
        _collectionRestClient = collectionRestClient;
    }

    public async Task EnsureIntegrityAsync(RegistryEntry entry, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Cancellation is checked once before the try. Any later exception, cancellation included,
        // is caught below, logged and not rethrown, so one failing entity ends the rest of the
        // pass without the caller seeing it.
        cToken.ThrowIfCancellationRequested();

        if (!entry.FileType.IsDirectoryRepresentation())
        {
            throw new ArgumentException("EnsureIntegrityAsync may only be performed on directories");
        }

        if (!entry.HasBackendConnection)
        {
            _logger.Warn($"Cannot ensure remote integrity of entry '{Obfuscator.Path(entry.FilePath)}'. Entry is not tracked.");
            return;
        }

        try
        {
            _logger.Info($"Ensuring remote directory integrity for {entry.LogName}...");
            var integrityStartTimeStamp = Stopwatch.GetTimestamp();

            if (entry.FileType.IsTenant())
            {
                await RefreshCollectionsAsync(entry, cToken);
                await RefreshTopLevelFoldersAsync(entry, cToken);
            }
            else
            {
                await RefreshFoldersAsync(entry, cToken);
                await RefreshDocumentsAsync(entry, cToken);
            }

            _logger.Info($"Ensured remote directory integrity for {entry.LogName}. Took: {Stopwatch.GetElapsedTime(integrityStartTimeStamp).TotalMilliseconds}ms");
        }
        catch (Exception ex)
        {
            _logger.Error($"Error while ensuring remote integrity of entry {entry.LogName}: {ex.Message}", ex);
        }
        finally
        {
            // Cleared on every exit, so the next pass fetches collections and their archived dates
            // again.
            _remoteEntityCache.Clear();
        }
    }

    private async Task RefreshCollectionsAsync(RegistryEntry tenantEntry, CancellationToken cToken)
    {
        var collections = await _collectionsRestClient.GetCollectionsAsync(tenantEntry.UserId, cToken);
        foreach (var collection in collections)
        {
            await RefreshEntityAsync(collection, tenantEntry, cToken);
        }
    }

    private async Task RefreshTopLevelFoldersAsync(RegistryEntry tenantEntry, CancellationToken cToken)
    {
        var folders = await _folderSyncResource.GetTopLevelSharedFoldersOnServerAsync(tenantEntry, cToken);
        foreach (var folder in folders)
        {
            await RefreshEntityAsync(folder, tenantEntry, cToken);
        }
    }

    private async Task RefreshFoldersAsync(RegistryEntry parentEntry, CancellationToken cToken)
    {
        var folders = await FetchAllFoldersAsync(parentEntry, cToken);

        foreach (var folder in folders)
        {
            await RefreshEntityAsync(folder, parentEntry, cToken);
        }
    }

    private async Task RefreshDocumentsAsync(RegistryEntry parentEntry, CancellationToken cToken)
    {
        foreach (var document in await FetchAllDocumentsInAsync(parentEntry, cToken))
        {
            await RefreshEntityAsync(document, parentEntry, cToken);
        }
    }

    /// <summary>
    /// Loads the matching registry entry, then skips the entity entirely when its local path has
    /// pending CHANGED or ATTRIBUTE_CHANGED events. In that case no entry is created and no
    /// archived status is changed. Example: a folder named A under a parent at X is checked at
    /// Path.Combine(X, A).
    /// </summary>
    private async Task RefreshEntityAsync(IRemoteEntityData entity, RegistryEntry parentEntry, CancellationToken cToken)
    {
        var registryEntryForRemoteEntity = await _dbExecutor.InvokeAsync(
                (IRegistryPersistence persistence, CancellationToken token) => persistence.LoadByBackendIdAndParentIdAsync(entity.Id, parentEntry.Id, token),
                cToken);

        var pathInParent = Path.Combine(DataPathUtils.GetFullPath(parentEntry), entity.Name);
        if (await _integrityUtils.HasAnyPendingFileSystemEventsAsync(pathInParent, FileSystemEventType.CHANGED | FileSystemEventType.ATTRIBUTE_CHANGED, cToken))
        {
            _logger.Debug($"Pending file system events on path '{pathInParent}' will ignore entity in integrity check.");
            return;
        }

        if (registryEntryForRemoteEntity == null)
        {
            await HandleNoExistingEntryForRemoteEntityAsync(entity, parentEntry, cToken);
            return;
        }

        await HandleExistingEntryForRemoteEntityAsync(entity, registryEntryForRemoteEntity, cToken);
    }

    /// <summary>
    /// SyncEntity may return null, in which case nothing is logged.
    /// </summary>
    private async Task HandleNoExistingEntryForRemoteEntityAsync(IRemoteEntityData entity, RegistryEntry parentEntry, CancellationToken cToken)
    {
        var createdEntry = await SyncEntity(entity, parentEntry, cToken);
        if (createdEntry != null)
        {
            _logger.Debug($"Created local registry entry for '{Obfuscator.String(entity.Name)}' under parent {parentEntry.LogName}");
        }
    }

    private Task HandleExistingEntryForRemoteEntityAsync(IRemoteEntityData entity, RegistryEntry entry, CancellationToken cToken)
    {
        // Entity types without a case here are ignored, while SyncEntity throws for them.
        return entity switch
        {
            DocumentSyncMetadata sD => HandleExistingEntryForDocumentEntityAsync(sD, entry, cToken),
            Folder f => HandleExistingEntryForFolderEntityAsync(f, entry, cToken),
            Collection c => HandleExistingEntryForCollectionEntityAsync(c, entry, cToken),
            _ => Task.CompletedTask
        };
    }

    private Task HandleExistingEntryForDocumentEntityAsync(DocumentSyncMetadata document, RegistryEntry entry, CancellationToken cToken)
    {
        return document.ArchivedDate.HasValue ? VerifyArchivedStatusSetAsync(entry, cToken) : VerifyArchivedStatusNotSetAsync(entry, cToken);
    }

    /// <summary>
    /// The folder's archived state follows its collection. Only a collection that was found and has
    /// no archived date clears the archived status. A null collection id, or a collection the
    /// backend reports as not found, leads to the archived status being set.
    /// </summary>
    private async Task HandleExistingEntryForFolderEntityAsync(Folder folder, RegistryEntry entry, CancellationToken cToken)
    {
        var collection = await TryGetCollectionAsync(entry.UserId, folder.Collection, cToken);
        if (collection is { ArchivedDate: null })
        {
            await VerifyArchivedStatusNotSetAsync(entry, cToken);
        }
        else
        {
            await VerifyArchivedStatusSetAsync(entry, cToken);
        }
    }

    private Task HandleExistingEntryForCollectionEntityAsync(Collection collection, RegistryEntry entry, CancellationToken cToken)
    {
        return collection.ArchivedDate.HasValue ? VerifyArchivedStatusSetAsync(entry, cToken) : VerifyArchivedStatusNotSetAsync(entry, cToken);
    }

    /// <summary>
    /// Database status and icon overlay are checked separately, against the entry as loaded in
    /// RefreshEntityAsync. The shell update runs only when the overlay lacks the ARCHIVED flag,
    /// whether or not the database was just changed.
    /// </summary>
    private async Task VerifyArchivedStatusSetAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (!entry.IsStatusArchived)
        {
            _logger.Debug($"Entry {entry.LogName} is missing archived status.");
            // Passes NONE then ARCHIVED for this entry; VerifyArchivedStatusNotSetAsync passes the
            // same two values in reverse order.
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                    (p, token) => p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.ARCHIVED, token),
                    cToken);
        }

        if (!entry.IconOverlayStatus.HasFlag(IconStatus.ARCHIVED))
        {
            _logger.Debug($"Entry {entry.LogName} is missing archived icon status.");
            _syncCustomShellStatusService.UpdateSyncStatusById(entry.Id, nameof(VerifyArchivedStatusSetAsync));
        }
    }

    /// <summary>
    /// Mirrors VerifyArchivedStatusSetAsync: each of the two checks acts only when the ARCHIVED
    /// marker is present.
    /// </summary>
    private async Task VerifyArchivedStatusNotSetAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (entry.IsStatusArchived)
        {
            _logger.Debug($"Entry {entry.LogName} has archive status but should not.");
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                    (p, token) => p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.ARCHIVED, RegistryStatus.NONE, token),
                    cToken);
        }

        if (entry.IconOverlayStatus.HasFlag(IconStatus.ARCHIVED))
        {
            _logger.Debug($"Entry {entry.LogName} has archived icon status but should not.");
            _syncCustomShellStatusService.UpdateSyncStatusById(entry.Id, nameof(VerifyArchivedStatusNotSetAsync));
        }
    }

    private async Task<IList<DocumentSyncMetadata>> FetchAllDocumentsInAsync(RegistryEntry parentEntry, CancellationToken cToken)
    {
        // Documents directly under a collection are fetched with the folder id "none" (the
        // collection's root); for a folder, with the folder's backend id.
        var folderBackendId = parentEntry.FileType == RegistryType.Collection ? "none" : parentEntry.BackendId;
        // The handler appends each fetched batch, so the full document list is held in memory
        // before any document is refreshed.
        var fetchAction = new FetchDocumentsInFolderOrCollectionAction(_documentsRestClient, parentEntry, folderBackendId);
        var fetchedDocuments = new List<DocumentSyncMetadata>();

        fetchAction.OnBatchFetchedAsync += (batchResult, _) =>
        {
            fetchedDocuments.AddRange(batchResult.Documents);
            return Task.CompletedTask;
        };

        await fetchAction.FetchAsync(cToken);

        return fetchedDocuments;
    }

    private async Task<IEnumerable<Folder>> FetchAllFoldersAsync(RegistryEntry parentEntry, CancellationToken cToken)
    {
        // Forbidden and parent-not-found responses yield an empty list, so no folder under this
        // parent is refreshed. Other exceptions propagate to EnsureIntegrityAsync.
        try
        {
            // Same folder id rule as FetchAllDocumentsInAsync; the query also passes the entry's
            // user id and collection id.
            var folderId = parentEntry.FileType == RegistryType.Collection ? "none" : parentEntry.BackendId;
            return await _foldersRestClient.GetFoldersAsync(FolderFetchParams.AllInFolderAndCollectionWithSharings(parentEntry.UserId, parentEntry.CollectionId, folderId), cToken);
        }
        catch (ForbiddenException)
        {
            _logger.Warn($"Cannot access folders in {parentEntry.LogName}. Forbidden.");
        }
        catch (FolderParentNotFoundException)
        {
            _logger.Warn($"Cannot find folder parent for {parentEntry.LogName}'.");
        }

        return Array.Empty<Folder>();
    }

    /// <summary>
    /// Creates the registry entry for a remote entity with no local match. Folders and documents
    /// are attached by parent id, and collections by the parent's user id. Any other type throws,
    /// which EnsureIntegrityAsync catches and logs, ending that pass.
    /// </summary>
    private Task<RegistryEntry> SyncEntity(IRemoteEntityData entity, RegistryEntry parentEntry, CancellationToken cToken)
    {
        return entity switch
        {
            Folder folder => _folderSyncResource.SyncFolderAsync(folder, parentEntry.Id, cToken),
            DocumentSyncMetadata doc => _documentSyncResource.SyncDocumentAsync(parentEntry.Id, doc, cToken),
            Collection collection => _collectionSyncResource.SyncCollectionAsync(parentEntry.UserId, collection, cToken),
            _ => throw new InvalidOperationException("Unsupported remote entity data supplied.")
        };
    }

    private async Task<Collection?> TryGetCollectionAsync(string userId, string? collectionId, CancellationToken cToken)
    {
        // A folder with no collection id gets null without a request, which its caller treats as
        // archived.
        if (collectionId == null)
        {
            return null;
        }

        if (_remoteEntityCache.TryGetValue(collectionId, out var cachedCollection))
        {
            return (Collection)cachedCollection;
        }

        try
        {
            var collection = await _collectionRestClient.GetCollectionAsync(userId, collectionId, cToken);

            // Only found collections are cached. A NotFoundException is not cached, so each folder
            // pointing at the same missing collection sends another request in the same pass.
            _remoteEntityCache.TryAdd(collectionId, collection);

            return collection;
        }
        catch (NotFoundException)
        {
            return null;
        }
    }
}
