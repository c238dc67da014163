/*
 * Handles a collection being made non-public. For a locally known collection whose status has the
 * Shared flag, it asks the server for the current collection. Only if the server no longer reports
 * it as shared does it swap Shared for Synced in the registry. A sync event is raised whenever the
 * shared entry was found, even when the server still reports it shared.
 */
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-made-non-public")]
    public sealed class CollectionMadeNonPublicEndpoint : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ICollectionRestClient _collectionRestClient;

        public CollectionMadeNonPublicEndpoint(IRegistryPersistence registryPersistence, ICollectionRestClient collectionRestClient)
        {
            _registryPersistence = registryPersistence;
            _collectionRestClient = collectionRestClient;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var syncedCollection = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            // Returns with no event and no server call when the collection is unknown or already
            // lacks Shared.
            if (syncedCollection == null || !syncedCollection.Status.HasFlag(RegistryStatus.Shared))
            {
                return;
            }
            // The event alone does not change the flag; the server's Shared value decides whether
            // it is cleared.
            Collection remoteCollection = await _collectionRestClient.GetCollectionAsync(userId, collectionId, cToken);
            if (!remoteCollection.Shared)
            {
                await _registryPersistence.UpdateStatusByIdAsync(syncedCollection.Id, RegistryStatus.Shared, RegistryStatus.Synced, cToken);
            }
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(syncedCollection, entry));
        }
    }
}
