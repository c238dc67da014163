/*
 * A local deletion goes first to the backend, through the collection client or the document
 * client, and only then to the registry, in a transaction of its own. A rejection by the backend
 * returns early and leaves the entry in place. A NotFoundException is treated like success,
 * because the backend no longer has the document. Every other exception propagates and leaves the
 * entry.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Exceptions;
using log4net;

namespace TorneTor.Resource;

/// <summary>
/// Sends a local deletion to the backend and drops the registry entry once the backend has taken
/// it (or no longer knows the document). A rejected deletion keeps the registry entry.
/// </summary>
public class LocalDeleteResource : ILocalDeleteResource
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(LocalDeleteResource));

    private readonly IDocumentRestClient _documentRestClient;
    private readonly ICollectionRestClient _collectionRestClient;
    private readonly IDbExecutor _dbExecutor;
    private readonly IRegistryPersistenceResource _registryPersistenceResource;

    public LocalDeleteResource(IDocumentRestClient documentRestClient, ICollectionRestClient collectionRestClient,
        IDbExecutor dbExecutor, IRegistryPersistenceResource registryPersistenceResource)
    {
        _documentRestClient = documentRestClient;
        _collectionRestClient = collectionRestClient;
        _dbExecutor = dbExecutor;
        _registryPersistenceResource = registryPersistenceResource;
    }

    public async Task DeleteAutoAsync(RegistryEntry deletedEntry, CancellationToken cToken)
    {
        // A document directly in a collection (no folder between) is only taken out of the
        // collection; anything else is deleted.
        if (deletedEntry.FileType.IsDocument() && deletedEntry.CollectionId != null)
        {
            // The parent is loaded in a separate executor call, outside any transaction used for
            // the delete.
            RegistryEntry parentEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
                (p, token) => p.LoadByIdAsync(deletedEntry.ParentId, token), cToken);
            // A parent that is missing, or of any type other than Folder (a collection or a
            // tenant), leads to removal from the collection; only a document inside a folder is
            // deleted outright.
            if (parentEntry?.FileType != RegistryType.Folder)
            {
                await RemoveDocumentFromCollectionAsync(deletedEntry, cToken);
                return;
            }
        }
        await DeleteDocumentAsync(deletedEntry, cToken);
    }

    public async Task RemoveDocumentFromCollectionAsync(RegistryEntry removedEntry, CancellationToken cToken)
    {
        _logger.Debug($"Removing document {removedEntry.LogName} from collection '{removedEntry.CollectionId}'.");
        try
        {
            // A null response counts as success; only a reply that reports failed documents is a
            // rejection.
            if ((await _collectionRestClient.RemoveDocumentFromCollectionAsync(removedEntry.UserId, removedEntry.BackendId, removedEntry.CollectionId, cToken))?.HasFailedDocuments ?? false)
            {
                _logger.Warn($"The removal of document {removedEntry.LogName} from its collection has been rejected by the backend.");
                // Returning here keeps the registry entry for the rejected document.
                return;
            }
        }
        catch (NotFoundException ex)
        {
            // The warning is logged and the flow goes on to drop the registry entry.
            _logger.Warn($"Document {removedEntry.LogName} no longer exists in the backend.", ex);
        }
        await DeleteRegistryEntryAsync(removedEntry, cToken);
    }

    public async Task DeleteDocumentAsync(RegistryEntry removedEntry, CancellationToken cToken)
    {
        _logger.Debug($"Deleting document {removedEntry.LogName} in the backend.");
        try
        {
            // A null response makes the comparison null > 0, which is false, so it counts as
            // success; a reply with, for example, two failed documents is a rejection.
            if ((await _documentRestClient.DeleteDocumentAsync(removedEntry.UserId, removedEntry.BackendId, cToken))?.FailedDocuments.Count > 0)
            {
                _logger.Warn($"The deletion of document {removedEntry.LogName} has been rejected by the backend. The current user might not have permission to delete the document.");
                return;
            }
        }
        catch (NotFoundException ex)
        {
            _logger.Warn($"Document {removedEntry.LogName} no longer exists in the backend.", ex);
        }
        await DeleteRegistryEntryAsync(removedEntry, cToken);
    }

    private Task DeleteRegistryEntryAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // The registry entry is deleted in its own transaction after the backend call, so a
        // failure here does not undo the backend deletion.
        return _dbExecutor.TransactionalAsync<IRegistryPersistence>(
            (persistence, token) => _registryPersistenceResource.DeleteEntryAsync(persistence, entry, token), cToken);
    }
}
