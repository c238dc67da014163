/*
 * Builds local placeholders on demand for a remote document or folder whose location has not been
 * visited yet, creating any missing ancestors first. For a document, it fetches the document's
 * metadata, picks the first visible collection and the first folder, and passes them to the folder
 * path. The folder path loads the user, makes sure the tenant directory and the collection entry
 * exist, then syncs the folder's ancestors one after another, so each gets the registry id of the
 * one above it. The public entry points turn every exception into a logged warning and a null
 * result.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Resource.Collections;
using TorneTor.Resource.Documents;
using TorneTor.Resource.Folders;
using TorneTor.Resource.Tenants;
using TorneTor.Utils;
using log4net;
using Ninject;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource
{
  public class RemotePlaceholderCreator : IRemotePlaceholderCreator
  {
    private readonly ITenantSyncResource _tenantSyncResource;
    private readonly ICollectionSyncResource _collectionSyncResource;
    private readonly IFolderSyncResource _folderSyncResource;
    private readonly IDocumentSyncResource _documentSyncResource;
    /// <summary>
    /// The two folder clients split the work: the single-folder client fetches one folder with its
    /// ancestor path, and the plural one fetches the ancestors in one batch.
    /// </summary>
    private readonly Rest.Clients.Documents.IDocumentRestClient _documentRestClient;
    private readonly TorneTor.Rest.Clients.Folders.IFolderRestClient _folderRestClient;
    private readonly TorneTor.Rest.Clients.Folders.IFoldersRestClient _foldersRestClient;
    private readonly ILog _logger = LogManager.GetLogger(typeof(RemotePlaceholderCreator));
    private readonly IDbExecutor _dbExecutor;

    [Inject]
    public RemotePlaceholderCreator(ITenantSyncResource tenantSyncResource, ICollectionSyncResource collectionSyncResource, IFolderSyncResource folderSyncResource, IDocumentSyncResource documentSyncResource, IDbExecutor dbExecutor,
      TorneTor.Rest.Clients.Documents.IDocumentRestClient documentRestClient, TorneTor.Rest.Clients.Folders.IFolderRestClient folderRestClient, TorneTor.Rest.Clients.Folders.IFoldersRestClient foldersRestClient)
    {
      _tenantSyncResource = tenantSyncResource;
      _collectionSyncResource = collectionSyncResource;
      _folderSyncResource = folderSyncResource;
      _documentSyncResource = documentSyncResource;
      _dbExecutor = dbExecutor;
      _documentRestClient = documentRestClient;
      _folderRestClient = folderRestClient;
      _foldersRestClient = foldersRestClient;
    }

    /// <summary>
    /// <inheritdoc cref="IRemotePlaceholderCreator.CreateDocumentPlaceholderAtUnvisitedPathAsync"/>
    /// </summary>
    public async Task<RegistryEntry> CreateDocumentPlaceholderAtUnvisitedPathAsync(string userId, string documentId, CancellationToken cToken)
    {
      // Any failure, including cancellation through cToken, ends here as a warning and null, so
      // callers see failures only as a null result.
      try
      {
        return await CreatePlaceholderForDocument(userId, documentId, cToken);
      }
      catch (Rest.Exceptions.NotFoundException)
      {
        _logger.Warn($"Cannot create document placeholder for '{documentId}'. The document cannot be found.");
        return null;
      }
      catch (System.Exception e)
      {
        _logger.Warn($"Cannot create document placeholder for '{documentId}'", e);
        return null;
      }
    }

    /// <summary>
    /// <inheritdoc cref="IRemotePlaceholderCreator.CreateFolderPlaceholderAtUnvisitedPathAsync"/>
    /// </summary>
    public async Task<RegistryEntry> CreateFolderPlaceholderAtUnvisitedPathAsync(string userId, string collectionId, string folderId, CancellationToken cToken)
    {
      // This has the same contract as the document entry point: not-found is logged on its own,
      // and anything else, including errors from the ancestor lookups further down, is logged with
      // its exception and gives null.
      try
      {
        return await CreatePlaceholderForFolderOrCollectionAsync(userId, collectionId, folderId, cToken);
      }
      catch (Rest.Exceptions.NotFoundException)
      {
        _logger.Warn($"Cannot create placeholder for folder or collection '{folderId ?? collectionId}'. Not found in the backend.");
        return null;
      }
      catch (System.Exception e)
      {
        _logger.Warn($"Cannot create placeholder for folder or collection '{folderId ?? collectionId}'", e);
        return null;
      }
    }

    /// <summary>
    /// Creates the document placeholder and also the folder hierarchy in which it is contained
    /// </summary>
    /// <param name="userId">id of the user</param>
    /// <param name="documentId">id of the document</param>
    /// <param name="cToken">cancellation token</param>
    private async Task<RegistryEntry> CreatePlaceholderForDocument(string userId, string documentId, CancellationToken cToken)
    {
      var latestDocument = await _documentRestClient.GetDocumentMetadataAsync(userId, documentId, cToken);

      if (latestDocument == null)
      {
        _logger.Warn($"Not creating placeholder. Failed to fetch latest document data for '{documentId}'.");
        return null;
      }

      // A document with neither a visible collection nor a folder has no parent to place it under,
      // so nothing is created.
      if (!CanBeSynced(latestDocument))
      {
        _logger.Warn($"Not creating placeholder for '{documentId}'. The document is not in a collection or a folder.");
        return null;
      }

      // Only the first visible collection and the first folder are used; any further memberships
      // are ignored here.
      var collectionId = latestDocument.Collections?.Visible?.FirstOrDefault();
      var directParentFolderId = latestDocument.Folders?.FirstOrDefault();

      // Document is always placed inside a collection or folder, so creation of either is sufficient, even when the document is already placed on an ancestor folder
      var latestParent = await CreatePlaceholderForFolderOrCollectionAsync(userId, collectionId, directParentFolderId, cToken);

      if (latestParent == null)
      {
        _logger.Warn($"Not creating placeholder for '{documentId}'. No parent could be created for the document.");
        return null;
      }

      // The parent entry's registry id, not its backend id, anchors the document's placeholder.
      return await _documentSyncResource.SyncDocumentAsync(latestParent.Id, latestDocument, cToken);
    }

    /// <summary>
    /// Creates placeholder for folder or collection and the parent folders contained in path of input folder
    /// </summary>
    /// <param name="userId">id of the user</param>
    /// <param name="collectionId">id of the collection</param>
    /// <param name="folderId">id of the folder</param>
    /// <param name="cToken">cancellation token</param>
    private async Task<RegistryEntry> CreatePlaceholderForFolderOrCollectionAsync(string userId, string collectionId, string folderId, CancellationToken cToken)
    {
      // The stored user record is needed both for its Id in the tenant lookup and for syncing the
      // tenant and the collection.
      var userData = await _dbExecutor.InvokeAsync<IUserPersistence, Rest.Clients.User.UserData>((p, token) => p.LoadUserAsync(userId, token), cToken);

      if (userData == null)
      {
        _logger.Warn($"Not creating folder placeholder. Failed to load user '{userId}' from database.");
        return null;
      }

      // The tenant is checked first, so its directory is synced before the collection or any
      // folder beneath it.
      var tenantEntry = await TryCreateTenantIfNeeded(userData, cToken);
      var collectionEntry = await TryCreateCollectionIfNeeded(userData, collectionId, cToken);

      // With no folder, the collection entry is the result, and it is null when collectionId was
      // null as well.
      if (folderId == null)
      {
        return collectionEntry;
      }

      // Folders hang under the collection when there is one, and otherwise directly under the
      // tenant entry.
      var latestFolderEntry = await TryCreateParentFolderHierarchy(userId, folderId, collectionEntry?.Id ?? tenantEntry.Id, cToken);

      // If the folder chain yields no entry, the collection entry is returned instead, so a
      // document can still be placed in its collection.
      return latestFolderEntry ?? collectionEntry;
    }

    /// <summary>
    /// Checks if the collection is in the database and then creates it if necessary
    /// </summary>
    private async Task<RegistryEntry> TryCreateCollectionIfNeeded(Rest.Clients.User.UserData userData, string collectionId, CancellationToken cToken)
    {
      if (collectionId == null)
      {
        return null;
      }

      // An existing registry entry for the collection skips the sync; only collections unknown to
      // the registry are fetched and created.
      var collectionEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) => p.LoadCollectionByBackendIdAsync(collectionId, token), cToken);

      if (collectionEntry != null)
      {
        return collectionEntry;
      }

      var latestCollection = await _collectionSyncResource.SyncCollectionAsync(userData, collectionId, cToken);

      return latestCollection;
    }

    /// <summary>
    /// Loads the tenant from the database and tries to create it if it does not exist on disk
    /// </summary>
    private async Task<RegistryEntry> TryCreateTenantIfNeeded(Rest.Clients.User.UserData userData, CancellationToken cToken)
    {
      var tenantEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) => p.LoadTenantForUserAsync(userData.Id, token), cToken);

      if (tenantEntry == null)
      {
        _logger.Warn($"Not creating placeholder. Failed to load tenant entry for user '{userData.Id}' from database.");
        return null;
      }

      // A registry entry can exist while its directory is missing on disk, and only then is the
      // tenant synced again. The entry loaded from the registry is returned either way, not the
      // result of the sync.
      if (!Directory.Exists(DataPathUtils.GetFullPath(tenantEntry.FilePath)))
      {
        await _tenantSyncResource.SyncTenantAsync(userData, cToken);
      }

      return tenantEntry;
    }

    /// <summary>
    /// Syncs the folder and all of its ancestors, outermost first, and returns the entry of the
    /// requested folder. Example: with Path [A, B] for folder C and root R, A is synced under R, B
    /// under A and C under B, and C's entry is returned.
    /// </summary>
    private async Task<RegistryEntry> TryCreateParentFolderHierarchy(string userId, string parentFolderId, string rootParentRegistryId, CancellationToken cToken)
    {
      if (parentFolderId == null)
      {
        return null;
      }

      // The Path field is requested explicitly because the ancestor ids drive the whole chain
      // below.
      var folder = await _folderRestClient.GetFolderAsync(userId, parentFolderId, FolderFields.GetDefaultWith(FolderOptionalFields.Path), cToken);

      if (folder == null)
      {
        _logger.Warn($"Not creating placeholder. Failed to load fetch folder information for '{parentFolderId}'.");
        return null;
      }

      var remoteFoldersToCreate = new Queue<Folder>();

      if ((folder.Path?.Count ?? 0) > 0)
      {
        // Ancestors are fetched in one call and indexed by id. An ancestor missing from the reply,
        // or a duplicate id, throws here, and the public entry point turns that into null.
        var ancestorFolders = (await _foldersRestClient.GetFoldersAsync(FolderFetchParams.ByIdWithDefault(userId, folder.Path), cToken))
          .ToDictionary(o => o.Id, o => o);

        // Enqueueing in Path order keeps the queue parent-before-child, which the loop relies on
        // because each folder needs its parent's registry id.
        foreach (var ancestorFolderId in folder.Path)
        {
          remoteFoldersToCreate.Enqueue(ancestorFolders[ancestorFolderId]);
        }
      }

      // The requested folder goes last, so it is created inside its deepest ancestor.
      remoteFoldersToCreate.Enqueue(folder);

      RegistryEntry latestFolder = null;
      string parentRegistryId = rootParentRegistryId;
      while (remoteFoldersToCreate.Count > 0)
      {
        var remoteFolder = remoteFoldersToCreate.Dequeue();
        latestFolder = await _folderSyncResource.SyncFolderAsync(remoteFolder, parentRegistryId, cToken);
        // Each synced folder becomes the parent of the next one dequeued.
        parentRegistryId = latestFolder.Id;
      }

      return latestFolder;
    }

    private bool CanBeSynced(DocumentFullMetadata document)
    {
      // Null lists count as empty, because a null Count compared with 0 gives false.
      return document.Collections?.Visible?.Count > 0 || document.Folders?.Count > 0;
    }
  }
}
