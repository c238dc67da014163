/*
 * Handles a collection becoming shared with the current user. It finds the collection's registry
 * entry, syncing it from the server for the user when none exists. It then swaps Synced for Shared
 * in the registry, sets that flag on the in-memory entry, refreshes the shell status and raises a
 * sync event. If the user is unknown or the sync yields nothing, the event is dropped.
 */
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Collections;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Status;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-shared")]
    public sealed class CollectionSharedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionSharedEndpoint));

        private readonly IRegistryPersistence _registryPersistence;
        private readonly IUserPersistence _userPersistence;
        private readonly ISyncCustomShellStatusService _shellStatusService;
        private readonly ICollectionSyncResource _collectionSyncResource;

        public CollectionSharedEndpoint(IRegistryPersistence registryPersistence, ICollectionSyncResource collectionSyncResource, IUserPersistence userPersistence, ISyncCustomShellStatusService shellStatusService)
        {
            _registryPersistence = registryPersistence;
            _collectionSyncResource = collectionSyncResource;
            _userPersistence = userPersistence;
            _shellStatusService = shellStatusService;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var collectionEntry = await GetOrCreateCollectionEntryAsync(userId, collectionId, cToken);
            if (collectionEntry == null)
            {
                return;
            }
            await _registryPersistence.UpdateStatusByIdAsync(collectionEntry.Id, RegistryStatus.Synced, RegistryStatus.Shared, cToken);
            // The flag is set on the in-memory entry as well, so the sync event below is built
            // with Shared set.
            collectionEntry.Status |= RegistryStatus.Shared;

            // The shell status refresh runs after the registry write, so it works from the updated
            // status.
            _shellStatusService.UpdateSyncStatusById(collectionEntry.Id);
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionEntry, entry));
        }

        /// <summary>
        /// Returns null when the user cannot be loaded or when the sync gives null; the caller then
        /// returns without any change.
        /// </summary>
        private async Task<RegistryEntry?> GetOrCreateCollectionEntryAsync(string userId, string collectionId, CancellationToken cToken)
        {
            var syncedCollection = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            if (syncedCollection == null)
            {
                var user = await _userPersistence.LoadUserAsync(userId, cToken);
                if (user == null)
                {
                    _logger.WarnFormat("Unknown user '{0}'.", userId);
                    return null;
                }
                syncedCollection = await _collectionSyncResource.SyncCollectionAsync(user, collectionId, cToken);
            }
            // This debug line is written for both found and freshly synced entries, including when
            // the sync returned null; only an unknown user skips it.
            _logger.Debug($"Collection '{collectionId}' already shared.");
            return syncedCollection;
        }
    }
}
