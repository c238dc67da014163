/*
 * Handles a timeline event reporting a document added to a folder, either syncing a new document
 * into that folder or moving an already registered copy there. The handler first loads three
 * things: the document's registry entry within the event's collection, the first registry entry
 * for the folder, and the server metadata. If the metadata no longer places the document in the
 * folder, nothing happens. An unregistered document is synced under the folder only when the
 * folder exists locally and has finished initial sync. A registered document is deleted from its
 * old location when the target is unusable; otherwise it is moved on disk, followed by a
 * placeholder integrity check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.FileSystem.Util;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Documents;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using Ninject;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-added-to-folder")]
    public sealed class DocumentAddedToFolderEndpoint : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly IDocumentSyncResource _documentResource;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentAddedToFolderEndpoint));

        public DocumentAddedToFolderEndpoint(
            IRegistryPersistence registryPersistence,
            IFileSystemResource fileSystemResource,
            IDocumentRestClient documentRestClient,
            IPlaceholderIntegrityResource placeholderIntegrityResource,
            IDocumentSyncResource documentResource)
        {
            _registryPersistence = registryPersistence;
            _fileSystemResource = fileSystemResource;
            _documentRestClient = documentRestClient;
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _documentResource = documentResource;
        }

        /// <summary>
        /// All three lookups run before any check, so the server metadata is fetched even when the
        /// registry alone would end the handling.
        /// </summary>
        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            var folderId = entry.GetStringDetail("folder");
            var collectionId = entry.GetStringDetail("collection");

            RegistryEntry documentEntry = await _registryPersistence.LoadByBackendIdAndCollectionIdAsync(
                documentId, collectionId, cToken);

            RegistryEntry targetFolder = await _registryPersistence.LoadFirstByBackendIdAsync(
                folderId, cToken);

            DocumentFullMetadata metadata = await _documentRestClient.GetDocumentMetadataAsync<DocumentFullMetadata>(
                userId, documentId, cToken);

            // Document might have been deleted and metadata just outdated.
            if (!_documentResource.IsDocumentInFolder(folderId, metadata))
            {
                _logger.DebugFormat("Document '{0}' is no longer in folder '{1}'.", documentId, folderId);
                return;
            }

            // With no registered copy in this collection, the event can only create a new entry;
            // it never deletes or moves one.
            if (documentEntry == null)
            {
                if (targetFolder == null || targetFolder.NeedsInitialSync)
                {
                    _logger.DebugFormat("Target folder '{0}' is not available yet. Will not sync document '{1}'.",
                        folderId, documentId);
                    return;
                }

                // The folder's local registry Id is the parent; a null result raises no sync
                // event.
                RegistryEntry insertedDocumentEntry = await _documentResource.SyncDocumentAsync(
                    targetFolder.Id, metadata, cToken);

                if (insertedDocumentEntry != null)
                {
                    Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(insertedDocumentEntry, entry));
                }
                return;
            }

            // The document is known locally, but the target folder is missing or still awaits
            // initial sync.
            if (targetFolder == null || targetFolder.NeedsInitialSync)
            {
                // A document already parented by the not-yet-synced folder is left in place
                // instead of being deleted.
                if (targetFolder != null && targetFolder.Id == documentEntry.ParentId)
                {
                    _logger.Debug("Document is already in folder '" + targetFolder.Id + "'. Will ignore timeline event.");
                    return;
                }
                
                _logger.Debug($"Document '{documentEntry.LogName}' won't be added to folder " +
                              $"{(targetFolder != null ? targetFolder.LogName + " as it is awaiting initial sync" : " as it does not exist locally")}. " +
                              $"Deleting the document from its previous location.");

                // Because the document cannot be placed in the target, the copy at its old
                // location is removed; the sync event then uses the entry as loaded before the
                // delete.
                await _documentResource.TryDeleteDocumentOrThrowIfChangedAsync(_registryPersistence, documentEntry, cToken);
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(documentEntry, entry));
                return;
            }

            // Parent ids are local registry ids, so the comparison uses targetFolder.Id while the
            // log shows the backend id.
            if (documentEntry.ParentId == targetFolder.Id)
            {
                _logger.DebugFormat("Document '{0}' is already in folder '{1}'.", documentId, targetFolder.BackendId);
                return;
            }

            // This is a bitwise test, so the Moved flag counts even when other change flags are
            // set; a pending local move takes precedence over this remote add.
            if ((documentEntry.ChangeType & RegistryChangeType.Moved) == RegistryChangeType.Moved)
            {
                _logger.DebugFormat("Document '{0}' is marked as local move. Will not add to folder '{1}'.", documentId, targetFolder.BackendId);
                return;
            }

            // Throwing TemporaryException instead of returning keeps the event from counting as
            // handled while the file is locked.
            if (TestFileLock.IsEntryLockedForMoveOrRename(documentEntry))
            {
                _logger.ErrorFormat("Cannot obtain an exclusive handle for {0}. Mark event as failed and retry later.", Obfuscator.Path(documentEntry.FilePath));
                throw new TemporaryException("File to move is locked.");
            }

            _logger.Debug("Moving document " + documentEntry.LogName + " to new folder " + targetFolder.LogName);

            // The integrity check runs on the same entry only after the move has completed.
            await _fileSystemResource.MoveFileAsync(documentEntry, targetFolder.Id, cToken);
            await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(documentEntry, cToken);
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(documentEntry, entry));
        }
    }
}
