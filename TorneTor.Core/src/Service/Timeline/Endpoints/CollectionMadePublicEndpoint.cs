/*
 * Makes sure a collection that was made public carries the Shared status flag in its local
 * registry entry. The entry is found by the backend id from the event's "collection" detail, and
 * unknown collections are ignored silently. Unlike the non-public handler, it does not query the
 * server.
 */
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-made-public")]
    public sealed class CollectionMadePublicEndpoint : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;

        public CollectionMadePublicEndpoint(IRegistryPersistence registryPersistence)
        {
            _registryPersistence = registryPersistence;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var syncedCollection = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            if (syncedCollection == null)
            {
                return;
            }
            // Synced is replaced by Shared only when Shared is missing. A repeated event therefore
            // writes nothing but still raises the sync event.
            if (!syncedCollection.Status.HasFlag(RegistryStatus.Shared))
            {
                await _registryPersistence.UpdateStatusByIdAsync(syncedCollection.Id, RegistryStatus.Synced, RegistryStatus.Shared, cToken);
            }
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(syncedCollection, entry));
        }
    }
}
