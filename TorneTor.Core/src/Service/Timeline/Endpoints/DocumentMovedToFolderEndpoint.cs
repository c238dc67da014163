/*
 * Applies a remote "document moved to folder" timeline event to the local registry and file
 * system. ProcessEventAsync reads the collection, source folder, target folder and document ids,
 * then looks for the local document entry in three places: the source folder's root branch, then
 * the collection, then the source folder named by an earlier stored move event. If an entry is
 * found and its file is locked, a TemporaryException is thrown so the event can fail and be
 * retried. If the entry carries a pending local move, the local move wins and the event is
 * skipped. The target folder then decides what happens: the local copy is deleted when the target
 * is missing or awaiting initial sync, a document unknown locally is synced from backend metadata,
 * and an existing file is moved, with shell status refreshed for both folders. A sync event is
 * raised whenever the result is a non-null entry, including when nothing had to change.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Persistence.Timeline;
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

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-moved-to-folder")]
    public sealed class DocumentMovedToFolderEndpoint : TimelineEventEndpoint
    {
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IDocumentSyncResource _documentResource;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly ITimelinePersistence _timelinePersistence;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentMovedToFolderEndpoint));

        public DocumentMovedToFolderEndpoint(IPlaceholderIntegrityResource placeholderIntegrityResource,
            IRegistryPersistence registryPersistence, IFileSystemResource fileSystemResource,
            IDocumentRestClient documentRestClient, IDocumentSyncResource documentResource,
            IRegistryPersistenceResource registryPersistenceResource,
            ISyncCustomShellStatusService syncCustomShellStatusService, ITimelinePersistence timelinePersistence)
        {
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _registryPersistence = registryPersistence;
            _fileSystemResource = fileSystemResource;
            _documentRestClient = documentRestClient;
            _documentResource = documentResource;
            _registryPersistenceResource = registryPersistenceResource;
            _syncCustomShellStatusService = syncCustomShellStatusService;
            _timelinePersistence = timelinePersistence;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var sourceFolderId = entry.GetStringDetail("source-folder");
            var targetFolderId = entry.GetStringDetail("target-folder");
            var documentId = entry.GetStringDetail("document-id");

            // The source folder may be null; the lookup below then falls back to the collection
            // and to earlier events.
            var sourceFolder = await _registryPersistence.LoadFolderByIdAsync(sourceFolderId, cToken);
            var documentEntry = await TryFindSourceEntryAsync(entry.Id, documentId, sourceFolder, collectionId, cToken);
            // A null entry is not tested and goes on to be created in the target. A false test
            // result means a local move takes precedence over the remote one.
            if (documentEntry != null && !TestEntryForMove(documentEntry, targetFolderId))
            {
                return;
            }

            // The result is null when the document is unknown locally and the target is
            // unavailable, or when the metadata shows the document has already left the target
            // folder; in both cases no notification is raised.
            documentEntry = await TryCreateOrMoveDocumentInTargetAsync(userId, documentEntry, documentId, targetFolderId, cToken);
            if (documentEntry != null)
            {
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(documentEntry, entry));
            }
        }

        /// <summary>
        /// Tries each location in order, and the first hit wins. Returns null only when all three
        /// lookups fail.
        /// </summary>
        private async Task<RegistryEntry> TryFindSourceEntryAsync(string eventId, string documentId, RegistryEntry? sourceFolder, string collectionId, CancellationToken cToken)
        {
            if (sourceFolder != null)
            {
                var documentInSourceFolder = await _registryPersistenceResource.FindEntryInRootBranchOfAsync(_registryPersistence, documentId, sourceFolder, cToken);

                if (documentInSourceFolder != null)
                {
                    return documentInSourceFolder;
                }
            }

            // Second fallback: the document's backend id inside the event's collection, used when
            // the source folder is unknown or does not contain the document.
            var documentInCollection = await _registryPersistence.LoadByBackendIdAndCollectionIdAsync(documentId, collectionId, cToken);
            if (documentInCollection != null)
            {
                return documentInCollection;
            }

            return await TryFindSourceEntryFromPreviousEventsAsync(eventId, documentId, cToken);
        }

        /// <summary>
        /// Recovers the source location from another stored move event for the same document; the
        /// event currently being processed is filtered out so it cannot point at itself.
        /// </summary>
        private async Task<RegistryEntry> TryFindSourceEntryFromPreviousEventsAsync(string currentEventId, string documentId, CancellationToken cToken)
        {
            var moveEvents = (await _timelinePersistence.GetEventsWithDocumentIdAndTypeAsync(documentId, "document-moved-to-folder", cToken)).Where(o => o.Id != currentEventId).ToArray();

            if (moveEvents.Length == 0)
            {
                return null;
            }

            // Only the first remaining event, in the order the persistence returns them, is used.
            // If it has no source-folder detail, the search ends with null.
            var sourceBackendId = moveEvents[0].GetStringDetailOrNull("source-folder");

            if (sourceBackendId == null)
            {
                return null;
            }

            // The source folder's backend id is turned into its local registry Id, because the
            // final lookup matches on the document's parent Id.
            var sourceFolderId = (await _registryPersistence.LoadFirstByBackendIdAsync(sourceBackendId, cToken))?.Id;

            if (sourceFolderId == null)
            {
                return null;
            }

            return await _registryPersistence.LoadByBackendIdAndParentIdAsync(documentId, sourceFolderId, cToken);
        }

        /// <summary>
        /// Returns false when the event should be skipped, and throws when the event should fail
        /// and be retried.
        /// </summary>
        private bool TestEntryForMove(RegistryEntry registryEntry, string targetFolderId)
        {
            // A locked file cannot be moved now, so this throws instead of returning false. The
            // exception marks the event as temporarily failed rather than consumed.
            if (TestFileLock.IsEntryLockedForMoveOrRename(registryEntry))
            {
                _logger.ErrorFormat("Cannot obtain an exclusive handle for {0}. Mark event as failed and retry later.",
                    registryEntry.LogName);
                throw new TemporaryException("File to move is locked.");
            }

            // A pending local move flag means the user already moved the document, and the remote
            // move would overwrite it.
            if (registryEntry.ChangeType.HasFlag(RegistryChangeType.Moved))
            {
                _logger.WarnFormat("Skipping document {0} move to folder '{1}', as it has been moved locally.", registryEntry.LogName, targetFolderId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The target folder is checked first, because a document cannot be created in or moved to
        /// a folder that is not ready locally.
        /// </summary>
        private async Task<RegistryEntry> TryCreateOrMoveDocumentInTargetAsync(string userId, RegistryEntry documentEntry, string documentId, string targetFolderId, CancellationToken cToken)
        {
            var targetFolder = await _registryPersistence.LoadFirstByBackendIdAsync(targetFolderId, cToken);

            // A target still awaiting initial sync is treated the same as a missing one.
            if (targetFolder == null || targetFolder.NeedsInitialSync)
            {
                await HandleTargetLocationNotAvailableAsync(documentEntry, targetFolder, cToken);
                return documentEntry;
            }

            if (documentEntry == null)
            {
                return await CreateDocumentInTargetAsync(userId, documentId, targetFolder, cToken);
            }

            // Compares local registry Ids: the entry's ParentId against the target's registry Id,
            // not its backend id.
            if (documentEntry.ParentId != targetFolder.Id)
            {
                await MoveDocumentToTargetAsync(documentEntry, targetFolder, cToken);
                return documentEntry;
            }

            // The document is already in place; it is still returned, so the caller raises a sync
            // event.
            _logger.DebugFormat("Document '{0}' is already in folder '{1}'.", documentId, targetFolderId);

            return documentEntry;
        }

        /// <summary>
        /// Decides what to do when the target folder is unusable: ignore an unknown document,
        /// ignore one already in the target, and otherwise delete the local copy at its old
        /// location.
        /// </summary>
        private async Task HandleTargetLocationNotAvailableAsync(RegistryEntry documentEntry, RegistryEntry targetFolder, CancellationToken cToken)
        {
            if (documentEntry == null)
            {
                _logger.DebugFormat("Document entry could not be found in the registry. Will ignore timeline event.");
                return;
            }

            // A non-null target here can only be one awaiting initial sync. If the document
            // already sits in it, nothing needs to be removed.
            if (targetFolder != null && targetFolder.Id == documentEntry.ParentId)
            {
                _logger.DebugFormat("Document is already in folder '" + targetFolder.Id + "'. Will ignore timeline event.");
                return;
            }

            _logger.Debug($"Document '{documentEntry.LogName}' won't be moved to folder {(targetFolder != null ? $"{targetFolder.LogName} as it is awaiting initial sync" : $" as it does not exist locally")}. Deleting the document from its previous location.");

            await _documentResource.TryDeleteDocumentOrThrowIfChangedAsync(_registryPersistence, documentEntry, cToken);
        }

        /// <summary>
        /// Fetches full metadata and checks again that the document is in the target folder. If it
        /// has since moved elsewhere, null is returned and nothing is created.
        /// </summary>
        private async Task<RegistryEntry> CreateDocumentInTargetAsync(string userId, string documentId, RegistryEntry targetFolder, CancellationToken cToken)
        {
            var documentMetadata = await _documentRestClient.GetDocumentMetadataAsync<DocumentFullMetadata>(userId, documentId, cToken);

            if (!_documentResource.IsDocumentInFolder(targetFolder.BackendId, documentMetadata))
            {
                _logger.DebugFormat("Document '{0}' is no longer in folder '{1}'.", documentId, targetFolder.BackendId);
                return null;
            }

            // Membership is checked against the folder's BackendId, but the document is synced
            // under its local registry Id.
            return await _documentResource.SyncDocumentAsync(targetFolder.Id, documentMetadata, cToken);
        }

        /// <summary>
        /// The old parent id is read before MoveFileAsync runs, so the folder the document left
        /// also gets its shell status refreshed along with the target.
        /// </summary>
        private async Task MoveDocumentToTargetAsync(RegistryEntry documentEntry, RegistryEntry targetFolder, CancellationToken cToken)
        {
            var previousParentId = documentEntry.ParentId;
            await _fileSystemResource.MoveFileAsync(documentEntry, targetFolder.Id, cToken);
            await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(documentEntry, cToken);
            _syncCustomShellStatusService.UpdateSyncStatusById(previousParentId);
            _syncCustomShellStatusService.UpdateSyncStatusById(targetFolder.Id);
        }
    }
}
