/*
 * Sends a document move that was detected locally to the backend, and keeps the local registry and
 * placeholder in step with the result. HandleChangeAsync refuses entries whose file is locked,
 * then MoveDocumentAsync runs HandleDocumentMove. That step hands untracked entries to the Create
 * endpoint, deletes the local file when the backend no longer has the document, and skips moves
 * the backend already reflects. Otherwise it calls the batch move API with the old and new
 * collection and folder ids. Skipped moves still clear the Moved flag and get an integrity check.
 * Archived status refresh and parent-pin checks run only when HandleDocumentMove returns true.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.Resource.Revert;

namespace TorneTor.Service.Upload.Endpoints
{
    /// <summary>
    /// Handle moving a document.
    /// </summary>
    internal sealed class DocumentMovedEndpoint : UpstreamEndpoint
    {
        /// <summary>
        /// Four backend clients are used: one reads a single document's metadata, one removes from
        /// a folder, one removes from a collection, and one moves documents in batch.
        /// </summary>
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IFolderRestClient _folderRestClient;
        private readonly ICollectionRestClient _collectionRestClient;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly IFilePinResource _filePinResource;
        private readonly IDocumentsRestClient _documentsRestClient;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentMovedEndpoint));
        /// <inheritdoc />
        public DocumentMovedEndpoint(DocumentRevertMoveResource documentRevertMove, IDocumentRestClient documentRestClient, IFolderRestClient folderRestClient, ICollectionRestClient collectionRestClient, IFileSystemResource fileSystemResource, Ninject.Syntax.IResolutionRoot resolutionRoot, IPlaceholderIntegrityResource placeholderIntegrityResource, IRegistryPersistenceResource registryPersistenceResource, IFilePinResource filePinResource, IDocumentsRestClient documentsRestClient) : base(RegistryType.Document, RegistryChangeType.Moved, documentRevertMove, resolutionRoot)
        {
            _documentRestClient = documentRestClient;
            _folderRestClient = folderRestClient;
            _collectionRestClient = collectionRestClient;
            _fileSystemResource = fileSystemResource;
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _registryPersistenceResource = registryPersistenceResource;
            _filePinResource = filePinResource;
            _documentsRestClient = documentsRestClient;
        }
        /// <inheritdoc />
        public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // The lock check comes before any backend or registry work, so a file in use leaves
            // the entry and its Moved flag untouched.
            if (TestFileLock.IsEntryLockedForDelete(entry))
                throw new TemporaryException($"Cannot perform changes on document {entry.LogName} as it is currently in use.");
            await MoveDocumentAsync(entry, cToken);
        }

        /// <inheritdoc />
        public override async Task ConcludeChangeInRegistryAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Clears only the Moved flag; other pending change flags on the entry stay
            // set for their own endpoints.
            entry.ChangeType = entry.ChangeType & ~RegistryChangeType.Moved;
            // The entry's current ParentId is stored as its new parent, together with the cleared
            // Moved flag.
            await DbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token) => persistence.MarkAsMovedAsync(entry.Id, entry.ParentId, token), cToken);
        }

        private async Task MoveDocumentAsync(RegistryEntry entry, CancellationToken cToken)
        {
            var moveWasValid = await HandleDocumentMove(entry, cToken);
            // Conclusion runs even when HandleDocumentMove returned false, so skipped, rerouted
            // and already-satisfied moves also lose the Moved flag. If HandleDocumentMove throws,
            // this line is not reached and the flag stays set.
            await ConcludeChangeInRegistryAsync(entry, cToken);
            await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);

            if (!moveWasValid)
                return;

            // These follow-ups run only after the remote move call has returned or a BadRequest
            // has been reverted, since both cases return true.
            await DbExecutor.ExecuteAsync<IRegistryPersistence>((p, token) => _registryPersistenceResource.RefreshArchivedStatusOnMoveAsync(p, entry, token), cToken);
            await _filePinResource.CheckParentPinnedAndPinAsync(entry, cToken);
        }

        /// <summary>
        /// Returns true only after MoveSameTenantsAsync finishes without throwing. Every early exit
        /// returns false, and those exits skip the archive and pin follow-ups.
        /// </summary>
        private async Task<bool> HandleDocumentMove(RegistryEntry entry, CancellationToken cToken)
        {
            if (!entry.HasBackendConnection)
            {
                _logger.Warn($"Entry {entry.LogName} is not tracked. Will treat it as creation at moved location instead.");
                await RerouteEntryToEndpointOfType(entry, RegistryChangeType.Create, cToken);
                return false;
            }

            // A null result means the backend answered NotFound and the local file has already
            // been deleted.
            var docMeta = await GetMetadataOrDeleteIfNotExistsAsync(entry, cToken);
            if (docMeta == null)
                return false;

            // The result is null when the registry parent is missing or is not a folder. In that
            // case only the collection identifies the destination.
            var destinationFolderId = await GetDestinationFolderIdAsync(entry, cToken);

            // Both the folder check and the collection check must be true to skip. Because &&
            // short-circuits, the collection check, and any removal it does, runs only when the
            // folder check passed. A folder check can remove the document from its previous folder
            // and still return true, while a false collection check lets the move go ahead.
            if (await TestDocumentAlreadyInFolderAndCollectionAsync(entry, destinationFolderId, docMeta, cToken))
                return false;

            // With no known source, the move is rewritten to start from the current collection's
            // root. For example, PrevCollectionId and PrevFolderId both null, CollectionId "C1"
            // and destination folder "F1" give a move from C1's root to F1.
            if (entry.PrevCollectionId == null && entry.PrevFolderId == null)
            {
                if (destinationFolderId == null)
                {
                    _logger.Warn($"No source parent for move on {entry.LogName} and no target folder specified. There is no way to handle this move. It will be ignored.");
                    return false;
                }

                _logger.Warn($"No source parent for move on {entry.LogName}. But destination folder '{destinationFolderId}' was provided. Try moving the document from the current collection '{entry.CollectionId}' root to the destination folder.");
                entry.PrevCollectionId = entry.CollectionId;
            }
            await MoveSameTenantsAsync(entry, destinationFolderId, cToken);
            return true;
        }
        
        private Task MoveSameTenantsAsync(RegistryEntry entry, string destinationFolderId, CancellationToken cToken)
        {
            // This needs at least one known source (previous collection or folder) and at least
            // one known target (collection or destination folder). Otherwise the
            // TemporaryException propagates, HandleDocumentMove is aborted and the Moved flag
            // stays set.
            if ((entry.PrevCollectionId != null || entry.PrevFolderId != null) && (entry.CollectionId != null || destinationFolderId != null))
                return MoveDocumentRemotelyAsync(entry, destinationFolderId, cToken);

            _logger.InfoFormat("Document {0} was moved to/from a location that is not yet known in backend. This action will be retried.", entry.LogName);
            throw new TemporaryException("Source or destination not yet synced");
        }

        private async Task MoveDocumentRemotelyAsync(RegistryEntry entry, string destinationFolderId, CancellationToken cToken)
        {
            try
            {
                // The move sends a single-element id array. destinationFolderId may be null when
                // the parent is not a folder.
                await _documentsRestClient.MoveDocumentsAsync(entry.UserId, new[] { entry.BackendId }, entry.PrevCollectionId, entry.PrevFolderId, entry.CollectionId, destinationFolderId, cToken);
            }
            catch (BadRequestException ex)
            {
                _logger.InfoFormat("Document {0} cannot be moved from '{1}/{2}' to '{3}/{4}': {5}", entry.LogName, entry.PrevCollectionId, entry.PrevFolderId, entry.CollectionId, destinationFolderId, ex.Message);
                // A BadRequest is reverted locally and not rethrown, so the caller carries on as
                // if the move had succeeded.
                await RevertChangeAsync(entry, cToken);
            }
            catch (ForbiddenException)
            {
                // ForbiddenException is rethrown without the warning log that other failures get
                // below.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Document {entry.LogName} cannot be moved from '{entry.PrevCollectionId}/{entry.PrevFolderId}' to '{entry.CollectionId}/{destinationFolderId}'", ex);
                throw;
            }
        }

        private async Task<string> GetDestinationFolderIdAsync(RegistryEntry entry, CancellationToken cToken)
        {
            string destinationFolderId = null;
            // The destination parent is looked up in the local registry by ParentId, not fetched
            // from the backend.
            var destinationParentEntry = await DbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((IRegistryPersistence persistence, CancellationToken token) => persistence.LoadByIdAsync(entry.ParentId, token), cToken);

            // This is false when no parent entry was found or the parent is not a folder.
            if (destinationParentEntry?.FileType.IsFolder() ?? false)
            {
                destinationFolderId = destinationParentEntry.BackendId;
            }

            return destinationFolderId;
        }

        private async Task<bool> TestDocumentAlreadyInFolderAndCollectionAsync(RegistryEntry entry, string destinationFolderId, DocumentFullMetadata docMeta, CancellationToken cToken)
        {
            return await TestIsAlreadyInFolderAsync(entry, destinationFolderId, docMeta, cToken) && await TestIsAlreadyInCollectionAsync(entry, docMeta, cToken);
        }

        private async Task<bool> TestIsAlreadyInFolderAsync(RegistryEntry entry, string destinationFolderId, DocumentFullMetadata metaData, CancellationToken cToken)
        {
            // With no destination folder this returns false, so the combined test fails and the
            // move proceeds.
            if (destinationFolderId == null)
                return false;

            // If the previous folder equals the destination, the document did not change folders.
            if (entry.PrevFolderId == destinationFolderId)
            {
                _logger.InfoFormat("Document {0} already exists in folder '{1}'. Won't move.", entry.LogName, destinationFolderId);
                return true;
            }

            // The backend metadata already lists the destination folder. When a previous folder is
            // known, the document is also removed from it; removal failures are only logged.
            if (metaData.Folders?.Contains(destinationFolderId) ?? false)
            {
                if (entry.PrevFolderId == null)
                {
                    _logger.Info($"Document {entry.LogName} already exists in folder '{destinationFolderId}'.");
                    return true;
                }

                _logger.InfoFormat($"Document {entry.LogName} already exists in folder '{destinationFolderId}'. Will try to delete entry from previous folder '{entry.PrevFolderId}'");
                await TryDeleteDocumentFromPreviousFolderAsync(entry, cToken);
                return true;
            }
            return false;
        }

        private async Task<bool> TestIsAlreadyInCollectionAsync(RegistryEntry entry, DocumentFullMetadata metaData, CancellationToken cToken)
        {
            // With no current collection this returns false, so the combined test fails.
            if (entry.CollectionId == null)
                return false;

            if (entry.CollectionId == entry.PrevCollectionId)
            {
                _logger.InfoFormat("Document {0} already exists in collection '{1}'. Won't move.", entry.LogName, entry.CollectionId);
                return true;
            }

            // Only visible collections in the metadata count as already containing the document.
            if (metaData.Collections?.Visible?.Contains(entry.CollectionId) ?? false)
            {
                if (entry.PrevCollectionId == null)
                {
                    _logger.Info($"Document {entry.LogName} already exists in collection '{entry.CollectionId}'.");
                    return true;
                }
                _logger.Info($"Document {entry.LogName} already exists in collection '{entry.CollectionId}'. Will try to delete entry from previous collection '{entry.PrevCollectionId}'.");
                await TryDeleteDocumentFromPreviousCollectionAsync(entry, cToken);
                return true;
            }
            return false;
        }

        private async Task TryDeleteDocumentFromPreviousCollectionAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                // The null check sits inside the try block. Like any failure in this method,
                // removal errors are only logged and never reach the move decision.
                if (entry.PrevCollectionId == null)
                    return;

                _logger.Info($"Removing {entry.LogName} from collection {entry.PrevCollectionId}...");
                await _collectionRestClient.RemoveDocumentFromCollectionAsync(entry.UserId, entry.BackendId, entry.PrevCollectionId, cToken);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Could not delete document {entry.LogName} from previous collection '{entry.PrevCollectionId}'", ex);
            }
        }

        private async Task TryDeleteDocumentFromPreviousFolderAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                if (entry.PrevFolderId == null)
                    return;

                _logger.Info($"Removing {entry.LogName} from folder {entry.PrevFolderId}...");
                await _folderRestClient.RemoveDocumentAsync(entry.UserId, entry.BackendId, entry.PrevFolderId, true, cToken);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Could not remove document {entry.LogName} from previous folder '{entry.PrevFolderId}'", ex);
            }
        }
        /// <summary>
        /// Only NotFound is handled here by deleting the local file. Any other failure propagates
        /// to HandleDocumentMove and aborts the move before it is concluded.
        /// </summary>
        private async Task<DocumentFullMetadata> GetMetadataOrDeleteIfNotExistsAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                return await _documentRestClient.GetDocumentMetadataAsync(entry.UserId, entry.BackendId, cToken);
            }
            catch (NotFoundException ex)
            {
                _logger.Warn($"Document {entry.LogName} no longer exists in the backend. Will delete locally.", ex);
                await _fileSystemResource.DeleteFileAsync(entry, cToken);
                return null;
            }
        }
    }
}
