/*
 * Handles a change of a collection's owner as seen by the current user. The event carries the
 * collection id and the previous and new owner ids. It is ignored when those ids match or when the
 * current user is neither of them. Otherwise the user's data is loaded, the collection's registry
 * entry is found or created by syncing it, and the rights resource either makes the user owner or
 * refreshes the user's right from the server. Each reason for ignoring the event is logged at
 * debug level.
 */
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Collections;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using System;
using System.Threading.Tasks;
using System.Threading;
using TorneTor.Rest.Clients.User;
using TorneTor.Model.Registry;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-ownership-changed")]
    public sealed class CollectionOwnershipChangedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionOwnershipChangedEndpoint));
        private readonly IUserPersistence _userPersistence;
        private readonly IRightsResource _rightsResource;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ICollectionSyncResource _collectionSyncResource;

        public CollectionOwnershipChangedEndpoint(IRegistryPersistence registryPersistence, IUserPersistence userPersistence, IRightsResource rightsResource, ICollectionSyncResource collectionSyncResource)
        {
            _registryPersistence = registryPersistence;
            _userPersistence = userPersistence;
            _rightsResource = rightsResource;
            _collectionSyncResource = collectionSyncResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            string previousOwnerId = entry.GetStringDetail("previous-owner");
            string newOwnerId = entry.GetStringDetail("new-owner");
            if (previousOwnerId == newOwnerId)
            {
                _logger.Debug($"Ignoring ownership change on collection '{collectionId}' because ownership did not change.");
                return;
            }
            // Both flags cannot be true at once, because the owners differ by this point. For
            // example, previous "a", new "b" and user "b" gives granted only; user "c" gives
            // neither, so the event is ignored.
            var ownerShipGranted = userId == newOwnerId;
            var ownerShipRevoked = userId == previousOwnerId;
            if (!ownerShipGranted && !ownerShipRevoked)
            {
                _logger.Debug($"Ignoring ownership change on collection '{collectionId}' because user '{userId}' is not involved.");
                return;
            }
            var user = await _userPersistence.LoadUserAsync(userId, cToken);
            if (user == null)
            {
                _logger.Debug($"Ignoring ownership change on collection '{collectionId}' because user '{userId}' was not found.");
                return;
            }
            // A collection the user has no local entry for is synced first, so a newly granted
            // owner gets the collection before rights are set.
            var collectionEntry = await GetOrCreateCollectionEntry(collectionId, user, cToken);
            if (collectionEntry == null)
            {
                _logger.Debug($"Ignoring ownership change on collection '{collectionId}' because collection was not found in the registry.");
                return;
            }
            if (ownerShipGranted)
            {
                await _rightsResource.UpdateRightToOwnerAsync(collectionEntry, cToken);
            }
            else
            {
                // For the previous owner no right is chosen here; the right for this user and
                // collection is taken from the server.
                await _rightsResource.SyncCollectionRightWithRemoteAsync(userId, collectionId, cToken);
            }
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionEntry, entry));
        }

        /// <summary>
        /// Prefers the existing registry entry. Only when none exists does it sync the collection
        /// for the user, and that result may be null, which the caller checks.
        /// </summary>
        private async Task<RegistryEntry?> GetOrCreateCollectionEntry(string collectionId, UserData user, CancellationToken cToken)
        {
            var collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            if (collectionEntry != null)
            {
                return collectionEntry;
            }

            return await _collectionSyncResource.SyncCollectionAsync(user, collectionId, cToken);
        }
    }
}
