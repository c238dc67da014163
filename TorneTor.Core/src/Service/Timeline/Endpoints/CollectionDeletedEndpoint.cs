/*
 * Removes a collection that a timeline entry reports as deleted. The registry lookup runs through
 * the database executor. The collection is then deleted through the sync resource, its
 * hidden-location records are cleared along with its descendants, and a sync event is raised. If
 * the registry has no such collection, only the hidden-location records are cleared.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Resource.Collections;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-deleted")]
    public sealed class CollectionDeletedEndpoint : TimelineEventEndpoint
    {
        private readonly ICollectionSyncResource _collectionSyncResource;
        private readonly IHiddenLocationPersistence _hiddenLocationPersistence;
        private readonly IDbExecutor _dbExecutor;

        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(CollectionDeletedEndpoint));

        public CollectionDeletedEndpoint(ICollectionSyncResource collectionSyncResource, IHiddenLocationPersistence hiddenLocationPersistence,
            IDbExecutor dbExecutor)
        {
            _collectionSyncResource = collectionSyncResource;
            _hiddenLocationPersistence = hiddenLocationPersistence;
            _dbExecutor = dbExecutor;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            string collectionId = entry.GetStringDetail("collection");

            // The lookup is passed as a delegate, so the executor supplies the
            // IRegistryPersistence instance and the token it runs with.
            RegistryEntry collectionEntry = await _dbExecutor.InvokeAsync(
                (IRegistryPersistence p, CancellationToken token) => p.LoadCollectionByBackendIdAsync(collectionId, token), cToken);
            if (collectionEntry == null)
            {
                _logger.Warn($"Cannot delete collection with ID '{collectionId}' as it does not exist in the registry.");
                // Still remove the collection from the hidden locations
                await _hiddenLocationPersistence.RemoveWithDescendantsAsync(collectionId, cToken);
                return;
            }
            
            // Deletion comes before the hidden-location cleanup and the notification, so an
            // exception from DeleteCollectionAsync leaves both undone.
            await _collectionSyncResource.DeleteCollectionAsync(collectionEntry, userId, null, null, cToken);
            await _hiddenLocationPersistence.RemoveWithDescendantsAsync(collectionId, cToken);

            Notification.Notifications.SyncEventOccurredAsync?.Invoke(Utils.SyncEvents.SyncEvent.FromTimelineEvent(collectionEntry, entry));
        }
    }
}
