/*
 * Re-syncs a document restored from the trash into every local location it belongs to. Using the
 * document's current metadata, it first syncs the document into each of its folders that exist
 * locally and remembers those folders' collections. It then syncs the document into the root of
 * each visible collection that is registered locally and was not already covered through a folder.
 * Each sync returns an entry that is announced as a sync event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-restored-from-trash")]
    public sealed class DocumentRestoredFromTrashEndpoint : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IDocumentSyncResource _documentResource;
        public DocumentRestoredFromTrashEndpoint(IRegistryPersistence registryPersistence, IDocumentRestClient documentRestClient, IDocumentSyncResource documentResource)
        {
            _registryPersistence = registryPersistence;
            _documentRestClient = documentRestClient;
            _documentResource = documentResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            // A missing document id ends the event quietly, before any remote call is made.
            if (documentId == null)
            {
                return;
            }

            // Collection ids reached through a folder are recorded here, so the second loop does
            // not also place the document at those collections' roots.
            var handledCollections = new HashSet<string>();

            var metadata = await _documentRestClient.GetDocumentMetadataAsync(userId, documentId, cToken);
            if (metadata.Folders != null)
            {
                foreach (var folderId in metadata.Folders)
                {
                    // A folder that is not registered locally is skipped and adds nothing to
                    // handledCollections, so its collection can still receive the document at its
                    // root below.
                    var folderEntry = await _registryPersistence.LoadFolderByIdAsync(folderId, cToken);
                    if (folderEntry is not null)
                    {
                        var entryAdded = await _documentResource.SyncDocumentAsync(folderEntry.Id, metadata, cToken);
                        // A collection id is recorded, and a notification raised, only for folders
                        // that carry a CollectionId.
                        if (folderEntry.CollectionId != null)
                        {
                            handledCollections.Add(folderEntry.CollectionId);
                            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(entryAdded, entry));
                        }
                    }
                }
            }

            if (metadata.Collections != null)
            {
                // Example: a document in folder F of collection C1 whose visible collections are
                // C1 and C2 is synced into F and into C2's root, but not into C1's root.
                foreach (var collectionId in metadata.Collections.Visible.Where(c => !handledCollections.Contains(c)))
                {
                    var collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
                    if (collectionEntry is not null)
                    {
                        // Each match syncs the document with the collection entry's local Id as
                        // the parent.
                        var entryAdded = await _documentResource.SyncDocumentAsync(collectionEntry.Id, metadata, cToken);
                        Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(entryAdded, entry));
                    }
                }
            }
        }
    }
}
