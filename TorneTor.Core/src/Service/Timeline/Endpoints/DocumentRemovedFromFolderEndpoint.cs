/*
 * Handles a timeline event saying a document was removed from a folder, mirrored locally by moving
 * the document into its collection's root entry, creating it there, or deleting it. Events are
 * ignored while the collection awaits initial sync. Otherwise the folder and the document within
 * its root branch are looked up. If the document is missing locally, it is synced into the
 * collection from backend metadata, provided the collection is known. An existing document is
 * checked for a file lock or a pending local move, then verified against backend metadata: it is
 * deleted locally when inaccessible or no longer in the collection, and kept in place when still
 * in the folder. Only after these checks is it moved to the collection root, with shell status
 * refreshed for both the collection and the folder. GetDocumentMetadataAsync turns
 * NotFoundException into null, so callers handle a missing backend document as an ordinary case.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource;
using TorneTor.Resource.Documents;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Utils.SyncEvents;
using log4net;
using TorneTor.FileSystem.Resources;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-removed-from-folder")]
    public sealed class DocumentRemovedFromFolderEndpoint : TimelineEventEndpoint
    {
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IDocumentSyncResource _documentResource;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentRemovedFromFolderEndpoint));
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly ITestFileLockResource _testFileLockResource;

        public DocumentRemovedFromFolderEndpoint(IRegistryPersistence registryPersistence, IFileSystemResource fileSystemResource,
            IDocumentRestClient documentRestClient, ISyncCustomShellStatusService syncCustomShellStatusService,
            IDocumentSyncResource documentResource, IRegistryPersistenceResource registryPersistenceResource,
            IPlaceholderIntegrityResource placeholderIntegrityResource, ITestFileLockResource testFileLockResource)
        {
            _registryPersistence = registryPersistence;
            _fileSystemResource = fileSystemResource;
            _documentRestClient = documentRestClient;
            _syncCustomShellStatusService = syncCustomShellStatusService;
            _documentResource = documentResource;
            _registryPersistenceResource = registryPersistenceResource;
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _testFileLockResource = testFileLockResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var documentId = entry.GetStringDetail("document-id");
            var folderId = entry.GetStringDetail("folder");

            var collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            // The property pattern only matches a non-null collection awaiting initial sync. A
            // null collection continues, and later checks decide what to do with it.
            if (collectionEntry is { NeedsInitialSync: true })
            {
                _logger.Debug($"Ignoring document '{documentId}' removed from folder '{folderId}' event as the folders' collection {collectionEntry.LogName} is awaiting initial sync.");
                return;
            }

            // Possible results: (null, null) when the folder is unknown locally, (folder, null)
            // when the document was not found under it, or both entries.
            var (parentFolder, documentEntry) = await TryFindEntryAndParentForDocumentAsync(documentId, folderId, cToken);

            if (documentEntry == null)
            {
                // Without a document entry or a local collection there is nowhere to create the
                // document, so the event is dropped.
                if (collectionEntry == null)
                {
                    _logger.Debug($"Ignoring document '{documentId}' removed from folder '{folderId}' event as the folder either is a Top-Level folder or the folders collection was not yet synced.");
                    return;
                }

                _logger.Debug($"Document '{documentId}' in folder '{folderId}' does not exist locally. Trying to create document in collection {collectionEntry.LogName} now.");
                await HandleDocumentNotExistsLocallyAsync(entry, userId, documentId, folderId, collectionEntry.Id, cToken);
                return;
            }

            // Throws for a locked file so the event can be retried, and returns false when a local
            // move should win.
            if (!ValidateEntryBeforeMove(documentEntry))
            {
                return;
            }

            // Verification may delete the document even when the collection is unknown; the null
            // check below only guards the move itself.
            if (!await VerifyDocumentNeedsMoveToCollectionRootAsync(entry, userId, documentId, folderId, collectionId, documentEntry, cToken))
            {
                return;
            }

            if (collectionEntry == null)
            {
                _logger.Debug($"Ignoring document '{documentId}' removed from folder '{folderId}' event as we do not have a collection to move to. The folder might be Top-Level folder.");
                return;
            }

            await LocalMoveDocumentToCollectionRootAsync(entry, documentEntry, parentFolder, collectionEntry, cToken);
        }

        /// <summary>
        /// Looks up the folder by the event's id, then searches its root branch for the document.
        /// </summary>
        private async Task<(RegistryEntry parentFolder, RegistryEntry documentEntry)> TryFindEntryAndParentForDocumentAsync(string documentId, string folderId, CancellationToken cToken)
        {
            var folderEntry = await _registryPersistence.LoadFolderByIdAsync(folderId, cToken);

            if (folderEntry == null)
            {
                _logger.Debug("Folder '" + folderId + "' does not exist locally.");
                return (null, null);
            }

            var documentEntry = await _registryPersistenceResource.FindEntryInRootBranchOfAsync(_registryPersistence, documentId, folderEntry, cToken);

            // The null-conditional check covers a missing entry and an entry without a parent;
            // both are reported as not found.
            if (documentEntry?.ParentId == null)
            {
                _logger.Debug($"Document '{documentId}' could not be removed from folder '{folderId}' as the document does not exist.");
                return (folderEntry, null);
            }

            return (folderEntry, documentEntry);
        }

        /// <summary>
        /// collectionRegistryId is the collection's local registry Id, used as the parent for the
        /// synced document.
        /// </summary>
        private async Task HandleDocumentNotExistsLocallyAsync(TimelineEntry entry, string userId, string documentId, string folderId, string collectionRegistryId, CancellationToken cToken)
        {
            var documentMetadata = await GetDocumentMetadataAsync(userId, documentId, cToken);

            if (documentMetadata == null)
            {
                _logger.DebugFormat("Document '{0}' no longer exists in the backend. Ignoring event.", documentId);
                return;
            }

            // Backend metadata overrides the event: if the document is still listed in the folder,
            // nothing is created.
            if (_documentResource.IsDocumentInFolder(folderId, documentMetadata))
            {
                _logger.DebugFormat("Document '{0}' is still in folder, skipping.", documentId);
                return;
            }

            // A null result means nothing was synced, so no notification is raised.
            var entryAfterSync = await _documentResource.SyncDocumentAsync(collectionRegistryId, documentMetadata, cToken);
            if (entryAfterSync == null)
            {
                return;
            }

            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(entryAfterSync, entry));
        }

        /// <summary>
        /// Same rules as other move handlers: a locked file throws a TemporaryException, and a
        /// locally moved entry returns false.
        /// </summary>
        private bool ValidateEntryBeforeMove(RegistryEntry registryEntry)
        {
            if (_testFileLockResource.IsEntryLockedForMoveOrRename(registryEntry))
            {
                _logger.ErrorFormat("Cannot obtain an exclusive handle for {0}. Mark event as failed and retry later.",
                    registryEntry.LogName);
                throw new TemporaryException("File to move is locked.");
            }

            if (registryEntry.ChangeType.HasFlag(RegistryChangeType.Moved))
            {
                _logger.WarnFormat("Skipping document {0} move to collection root, as it has been moved locally.", registryEntry.LogName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the document is accessible, still in the collection, and no
        /// longer in the folder. For example, metadata showing it in both the collection and the
        /// folder returns false and changes nothing. Inaccessible or out-of-collection documents
        /// are deleted locally before returning false.
        /// </summary>
        private async Task<bool> VerifyDocumentNeedsMoveToCollectionRootAsync(TimelineEntry entry, string userId, string documentId, string folderId, string collectionId, RegistryEntry document, CancellationToken cToken)
        {
            var documentMetadata = await GetDocumentMetadataAsync(userId, documentId, cToken);

            if (documentMetadata == null)
            {
                _logger.DebugFormat("Document '{0}' is no longer accessible, deleting.", documentId);
                await LocalDeleteDocumentAsync(entry, document, cToken);
                return false;
            }

            if (!_documentResource.IsDocumentInCollection(collectionId, documentMetadata))
            {
                _logger.DebugFormat("Document '{0}' is no longer in collection or we never had or lost access to the collection, deleting.", documentId);
                await LocalDeleteDocumentAsync(entry, document, cToken);
                return false;
            }

            if (_documentResource.IsDocumentInFolder(folderId, documentMetadata))
            {
                _logger.DebugFormat("Document '{0}' is still in folder, skipping.", documentId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves the file under the collection's registry entry, checks placeholder integrity, then
        /// refreshes shell status for both the collection and the folder named by the event.
        /// </summary>
        private async Task LocalMoveDocumentToCollectionRootAsync(TimelineEntry entry, RegistryEntry document, RegistryEntry folder, RegistryEntry collection, CancellationToken cToken)
        {
            await _fileSystemResource.MoveFileAsync(document, collection.Id, cToken);
            await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(document, cToken);
            _syncCustomShellStatusService.UpdateSyncStatusById(collection.Id);
            _syncCustomShellStatusService.UpdateSyncStatusById(folder.Id);
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(document, entry));
        }

        /// <summary>
        /// Returns null instead of throwing when the backend reports the document as not found;
        /// every other exception propagates.
        /// </summary>
        private async Task<DocumentFullMetadata> GetDocumentMetadataAsync(string userId, string documentId, CancellationToken cToken)
        {
            try
            {
                return await _documentRestClient.GetDocumentMetadataAsync<DocumentFullMetadata>(userId, documentId, cToken);
            }
            catch (NotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Used for both the inaccessible and the out-of-collection cases; it refreshes the former
        /// parent's shell status and raises a sync event.
        /// </summary>
        private async Task LocalDeleteDocumentAsync(TimelineEntry entry, RegistryEntry document, CancellationToken cToken)
        {
            await _fileSystemResource.DeleteFileAsync(document, cToken);
            _syncCustomShellStatusService.UpdateSyncStatusById(document.ParentId);
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(document, entry));
        }
    }
}
