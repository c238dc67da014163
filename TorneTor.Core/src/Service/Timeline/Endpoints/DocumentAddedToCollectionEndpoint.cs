/*
 * Handles a timeline event reporting a document added to a collection by syncing that document
 * into the local registry. The document and collection ids come from the event details. The
 * handler stops quietly when the document is already registered in that collection, when the
 * collection is unknown locally or awaits initial sync, or when no server metadata comes back. A
 * parent entry is then chosen: the collection itself when the metadata lists no folders, otherwise
 * a usable registered folder of that collection, or the collection root only when the server
 * reports no folder in the collection holding the document. The document is synced under that
 * parent, and a sync event is raised for the new entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using Ninject;

namespace TorneTor.Service.Timeline.Endpoints
{

    [TimelineEndpoint("document-added-to-collection")]
    public sealed class DocumentAddedToCollectionEndpoint : TimelineEventEndpoint
    {

        private readonly IRegistryPersistence _registryPersistence;
        private readonly IFoldersRestClient _foldersRestClient;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IDocumentSyncResource _documentResource;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentAddedToCollectionEndpoint));

        public DocumentAddedToCollectionEndpoint(
            IRegistryPersistence registryPersistence,
            IDocumentRestClient documentRestClient,
            IFoldersRestClient foldersRestClient,
            IDocumentSyncResource documentResource)
        {
            _registryPersistence = registryPersistence;
            _documentRestClient = documentRestClient;
            _foldersRestClient = foldersRestClient;
            _documentResource = documentResource;
        }

        /// <summary>
        /// Every early exit returns normally rather than throwing, so an event skipped here is not
        /// reported as failed; only exceptions from the registry, REST or sync calls escape.
        /// </summary>
        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            var collectionId = entry.GetStringDetail("collection");

            // The duplicate check is scoped to this collection, so a document registered under the
            // same backend id in another collection is still added here.
            RegistryEntry existingEntry = await _registryPersistence.LoadByBackendIdAndCollectionIdAsync(
                    documentId, collectionId, cToken);
            if (existingEntry != null)
            {
                _logger.DebugFormat("Not adding document '{0}' to collection '{1}' as it is already in the collection.",
                    documentId, collectionId);
                return;
            }

            RegistryEntry collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(
                collectionId, cToken);
            if (collectionEntry == null)
            {
                _logger.DebugFormat(
                    "Not adding document '{0}' to collection '{1}' as collection does not exist locally.",
                    documentId, collectionId);
                return;
            }
            // No entry is created under a collection whose initial sync has not finished; the
            // method returns without an exception.
            if (collectionEntry.NeedsInitialSync)
            {
                _logger.DebugFormat(
                    "Not adding document '{0}' to collection '{1}' as the collection is awaiting initial sync.",
                    documentId, collectionId);
                return;
            }

            DocumentFullMetadata documentMetadata = await _documentRestClient.GetDocumentMetadataAsync(
                userId, documentId, cToken);
            if (documentMetadata == null)
            {
                _logger.DebugFormat(
                    "Not adding document '{0}' to collection '{1}' as document meta data could not be retrieved from the server.",
                    documentId, collectionId);
                return;
            }

            // A null parent means the helpers found no usable folder, or found the document inside
            // a folder of this collection; the helpers log the reason, so nothing is logged here.
            RegistryEntry targetParentRegistryEntry = await 
                GetDocumentParentRegistryEntryAsync(documentMetadata, collectionEntry, userId, cToken);
            if (targetParentRegistryEntry == null)
            {
                return;
            }

            // Document might have been deleted and metadata just outdated.
            if (!_documentResource.IsDocumentInCollection(collectionId, documentMetadata))
            {
                // This check runs after the parent lookup and returns without logging, unlike the
                // earlier exits.
                return;
            }

            // The parent's local registry Id, not its backend id, is passed as the target, whether
            // the parent is the collection or a folder.
            RegistryEntry insertedDocumentEntry = await _documentResource.SyncDocumentAsync(
                targetParentRegistryEntry.Id, documentMetadata, cToken);

            // A null result means the sync created no entry, so no sync event is raised.
            if (insertedDocumentEntry != null)
            {
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(insertedDocumentEntry, entry));
            }
        }

        /// <summary>
        /// When the metadata has no folder list, or an empty one, the collection is returned at
        /// once through Task.FromResult without any registry or server query; otherwise the folder
        /// lookup decides.
        /// </summary>
        private Task<RegistryEntry> GetDocumentParentRegistryEntryAsync(DocumentFullMetadata metadata,
            RegistryEntry collectionEntry, string userId, CancellationToken cToken)
        {
            return metadata.Folders == null || !metadata.Folders.Any() ? 
                Task.FromResult(collectionEntry) :
                GetDocumentParentFolderOrCollectionAsync(metadata, collectionEntry, userId, cToken);
        }

        private async Task<RegistryEntry> GetDocumentParentFolderOrCollectionAsync(DocumentFullMetadata metadata, 
            RegistryEntry collectionEntry, string userId, CancellationToken cToken)
        {
            // The document's folder ids are matched against the collection's backend id; a null
            // result hands the decision to the server-side check for folders holding the document.
            string folderId = await _registryPersistence.GetFolderIdToCollectionAsync(
                metadata.Folders, collectionEntry.BackendId, cToken);
            if (folderId == null)
            {
                return await TryAddDocumentToCollectionRootAsync(metadata, collectionEntry, userId, cToken);
            }

            // The lookup may return null or several entries; the null-conditional and
            // FirstOrDefault reduce both cases to the first match or null.
            RegistryEntry folderEntry = (await _registryPersistence.LoadByBackendIdAsync(folderId, cToken))?.FirstOrDefault();
            if (folderEntry == null)
            {
                _logger.DebugFormat("Not adding document '{0}' to folder '{1}'. The folder was not found.",
                    Obfuscator.String(FileNameUtils.CleanName(metadata)), folderId);
                return null;
            }
            // Folders marked deleted or still awaiting initial sync are refused as parents, the
            // same rule applied to the collection earlier.
            if (folderEntry.IsDeleted)
            {
                _logger.DebugFormat("Not adding document '{0}' to folder '{1}' as the folder was marked for deletion.",
                    Obfuscator.String(FileNameUtils.CleanName(metadata)), folderId);
                return null;
            }
            if (folderEntry.NeedsInitialSync)
            {
                _logger.DebugFormat(
                    "Not adding document '{0}' to folder '{1}' as the folder is awaiting initial sync.",
                    Obfuscator.String(FileNameUtils.CleanName(metadata)), folderId);
                return null;
            }

            return folderEntry;
        }

        /// <summary>
        /// Asks the server for folders matching the user, the collection's backend id, the document
        /// id and its folder list. An empty answer makes the collection root the parent; any folder
        /// in the answer makes the result null, so nothing is added.
        /// </summary>
        private async Task<RegistryEntry> TryAddDocumentToCollectionRootAsync(DocumentFullMetadata metadata,
            RegistryEntry collectionEntry, string userId, CancellationToken cToken)
        {
            // if document is in collection but not in any folder the parent must be the collection
            // so if the document is in at least one folder in this collection we don't add it here
            // because the folder add event will take care of it

            IList<Folder> folders =
                await _foldersRestClient.GetFoldersAsync(
                    FolderFetchParams.ByIdAndDocumentInCollection(userId, collectionEntry.BackendId, metadata.Id, metadata.Folders),
                    cToken);
            // For example, when the folder lookup above yields null and the server returns zero
            // folders, the collection entry itself becomes the parent.
            if (folders.Count == 0)
            {
                _logger.DebugFormat("Adding document '{0}' to collection {1} at root level as it is not contained in any folder.",
                    metadata.Id, collectionEntry.LogName);
                return collectionEntry;
            }

            // Only the first returned folder is named in the log, though several may hold the
            // document.
            _logger.DebugFormat("Not adding document '{0}' to collection {1} at root level. As it is contained in folder '{2}' within the collection.",
                metadata.Id, collectionEntry.LogName, folders[0].Id);
            return null;
        }
    }
}
