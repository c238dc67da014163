/*
 * Handles a timeline entry reporting that a collection was archived. It looks up the registry
 * entry by the backend ID in the entry's "collection" detail. When that entry exists, it adds the
 * ARCHIVED status to that one entry, raises a sync event and refreshes the shell sync status.
 * Collections missing from the registry are ignored with a debug log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Status;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-archived")]
    public sealed class CollectionArchivedEndpoint : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;

        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(CollectionArchivedEndpoint));

        public CollectionArchivedEndpoint(IRegistryPersistence registryPersistence, ISyncCustomShellStatusService syncCustomShellStatusService)
        {
            _registryPersistence = registryPersistence;
            _syncCustomShellStatusService = syncCustomShellStatusService;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            string collectionId = entry.GetStringDetail("collection");

            RegistryEntry collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            // A null result means the collection is not synced locally, so there is nothing to
            // mark, and the event is dropped without any notification.
            if (collectionEntry == null)
            {
                _logger.Debug($"Ignoring archived event as the collection '{collectionId}' is not synced.");
                return;
            }

            // Don't remove existing child entries, just modify collection entry
            await _registryPersistence.UpdateStatusByEntityIdAsync(collectionEntry.EntityId, RegistryStatus.NONE, RegistryStatus.ARCHIVED, cToken);
            // The null-conditional invoke raises the sync event only when a handler is attached;
            // with none attached, nothing happens.
            Notification.Notifications.SyncEventOccurredAsync?.Invoke(Utils.SyncEvents.SyncEvent.FromTimelineEvent(collectionEntry, entry));
            _syncCustomShellStatusService.UpdateSyncStatusById(collectionEntry.Id, nameof(ProcessEventAsync));
            _logger.Info($"Collection {collectionEntry.LogName} has been archived.");
        }
    }
}
