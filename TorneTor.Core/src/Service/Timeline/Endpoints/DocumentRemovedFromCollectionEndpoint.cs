/*
 * Deletes the local copy of a document after a timeline event says it was removed from a
 * collection, but only once the backend confirms the change. The registry lookup runs through the
 * DB executor with an IRegistryPersistence argument. A locked file throws a TemporaryException so
 * the event can be retried. Sharing metadata is then fetched: if the document is still in the
 * collection nothing happens, and a NotFoundException is treated as lost access and leads to
 * deletion. After deletion, the parent's shell status is refreshed and a sync event is raised.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Documents;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Utils.SyncEvents;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-removed-from-collection")]
    public sealed class DocumentRemovedFromCollectionEndpoint : TimelineEventEndpoint
    {
        private readonly IDbExecutor _dbExecutor;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentRemovedFromCollectionEndpoint));
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly IDocumentSyncResource _documentResource;

        public DocumentRemovedFromCollectionEndpoint(IDbExecutor dbExecutor, IFileSystemResource fileSystemResource,
            IDocumentRestClient documentRestClient, ISyncCustomShellStatusService syncCustomShellStatusService,
            IDocumentSyncResource documentResource)
        {
            _dbExecutor = dbExecutor;
            _fileSystemResource = fileSystemResource;
            _documentRestClient = documentRestClient;
            _syncCustomShellStatusService = syncCustomShellStatusService;
            _documentResource = documentResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var documentId = entry.GetStringDetail("document-id");

            // Matches both the document's backend id and the collection, so a copy of the same
            // document held under another collection is not affected.
            var registryEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((persistence, token) =>
                persistence.LoadByBackendIdAndCollectionIdAsync(documentId, collectionId, token), cToken);

            if (registryEntry == null)
            {
                _logger.DebugFormat("Document '{0}' is not in collection '{1}', skipping.", documentId, collectionId);
                return;
            }

            // The lock check comes before any network call. Throwing instead of returning keeps
            // the event available for a retry.
            if (TestFileLock.IsEntryLockedForDelete(registryEntry))
            {
                throw new TemporaryException("Cannot process document " + registryEntry.LogName + " removal from collection because it is currently locked.");
            }

            try
            {
                // Sharing metadata is enough to decide collection membership; if the document is
                // still in the collection, the event is stale and the file stays.
                var documentMetadata = await _documentRestClient.GetDocumentMetadataAsync<DocumentSharingMetadata>(userId, documentId, cToken);

                if (_documentResource.IsDocumentInCollection(collectionId, documentMetadata))
                {
                    _logger.DebugFormat("Document '{0}' is still in collection '{1}', skipping.", documentId, collectionId);
                    return;
                }
            }
            catch (NotFoundException)
            {
                // Only NotFoundException falls through to deletion; any other exception from the
                // metadata call propagates and nothing is deleted.
                _logger.DebugFormat("Document '{0}' is no longer accessible, removing.", documentId);
            }

            await _fileSystemResource.DeleteFileAsync(registryEntry, cToken);
            // The parent's shell status is refreshed after the file is gone, so the folder shows
            // the new state.
            _syncCustomShellStatusService.UpdateSyncStatusById(registryEntry.ParentId);
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(registryEntry, entry));
        }
    }
}
