/*
 * Handles the timeline event for a deleted external link on a collection. It takes the backend
 * collection id from the event's "collection" detail and looks up the local registry entry. If one
 * exists, it updates that entry's status flags in the registry, asks the shell status service to
 * refresh it and raises a sync event. An event for a collection with no local entry is logged as a
 * warning and dropped without touching the registry.
 */
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Status;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using System;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using System.Threading;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-link-deleted")]
    public sealed class CollectionExternalLinkDeleted : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionExternalLinkDeleted));
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;

        public CollectionExternalLinkDeleted(IRegistryPersistence registryPersistence, ISyncCustomShellStatusService syncCustomShellStatusService)
        {
            _registryPersistence = registryPersistence;
            _syncCustomShellStatusService = syncCustomShellStatusService;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            if (collectionEntry == null)
            {
                _logger.Warn($"Ignoring external link deletion on collection because the collection {collectionId} does not exist locally.");
                return;
            }
            // Clears the Linked status flag and flags the entry for an icon update, then
            // refreshes the explorer icon so the overlay matches the new status.
            await _registryPersistence.UpdateStatusByBackendIdAsync(collectionId, RegistryStatus.Linked, RegistryStatus.NEEDS_ICON_UPDATE, cToken);
            // The shell refresh uses the local registry Id from the loaded entry, while the status
            // update above works on the backend id.
            _syncCustomShellStatusService.UpdateSyncStatusById(collectionEntry.Id);
            // The sync event is built from the entry loaded before the status update, so its
            // Status still holds the old flags. Nothing is raised when no handler is subscribed.
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionEntry, entry));
        }
    }
}
