/*
 * Handles a collection opt-in by syncing that collection for the current user. Only events the
 * current user created are acted on. The user's stored data is loaded and passed, with the backend
 * collection id, to the collection sync resource, which returns the resulting registry entry.
 */
using TorneTor.Notification;
using TorneTor.Persistence.User;
using TorneTor.Resource.Collections;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils.SyncEvents;
using JetBrains.Annotations;
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-opted-in")]
    [UsedImplicitly]
    public sealed class CollectionOptedInEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionOptedInEndpoint));
        private readonly ICollectionSyncResource _collectionSyncResource;
        private readonly IUserPersistence _userPersistence;

        public CollectionOptedInEndpoint(ICollectionSyncResource collectionSyncResource, IUserPersistence userPersistence)
        {
            _collectionSyncResource = collectionSyncResource;
            _userPersistence = userPersistence;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            // Events created by any other user are ignored without logging.
            if (entry.Creator != userId)
            {
                return;
            }
            var user = await _userPersistence.LoadUserAsync(userId, cToken);
            if (user == null)
            {
                _logger.WarnFormat("Unknown user '{0}'.", userId);
                return;
            }
            var collectionId = entry.GetStringDetail("collection");
            var collectionEntry = await _collectionSyncResource.SyncCollectionAsync(user, collectionId, cToken);
            // When the sync returns null, no sync event is raised.
            if (collectionEntry != null)
            {
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionEntry, entry));
            }
        }
    }
}
