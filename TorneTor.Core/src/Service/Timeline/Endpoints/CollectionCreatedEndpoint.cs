/*
 * Syncs a collection that a timeline entry reports as newly created. It skips collections already
 * in the registry and users it cannot load. Otherwise it passes the stored user data and
 * collection ID to the collection sync resource and raises a sync event for the entry that comes
 * back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Collections;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-created")]
    public sealed class CollectionCreatedEndpoint : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IUserPersistence _userPersistence;
        private readonly ICollectionSyncResource _collectionSyncResource;

        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(CollectionCreatedEndpoint));

        public CollectionCreatedEndpoint(IRegistryPersistence registryPersistence, IUserPersistence userPersistence, ICollectionSyncResource collectionSyncResource)
        {
            _registryPersistence = registryPersistence;
            _userPersistence = userPersistence;
            _collectionSyncResource = collectionSyncResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            string collectionId = entry.GetStringDetail("collection");

            // Checking the registry first keeps a repeated or late creation event from syncing the
            // same collection twice.
            if (await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken) != null)
            {
                _logger.DebugFormat("Skipping collection creation event as collection '{0}' already exists locally.", collectionId);
                return;
            }

            var userData = await _userPersistence.LoadUserAsync(userId, cToken);
            // Without a stored user record there is nothing to pass to SyncCollectionAsync, so the
            // event is dropped with a warning.
            if (userData == null)
            {
                _logger.WarnFormat("Unknown user '{0}'.", userId);
                return;
            }

            var res = await _collectionSyncResource.SyncCollectionAsync(userData, collectionId, cToken);
            // A null result from the sync leaves no registry entry to report, so no notification
            // is sent.
            if (res != null)
                Notification.Notifications.SyncEventOccurredAsync?.Invoke(Utils.SyncEvents.SyncEvent.FromTimelineEvent(res, entry));
        }
    }
}
