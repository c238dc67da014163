/*
 * Handles a collection being unshared from the current user and brings local state in line with
 * the server. For an unknown collection it only removes the hidden-location records. For a known
 * one it asks the server for the collection. If the server returns none, the local collection is
 * deleted through DeleteCollectionWithLostFoundButKeepSharedFoldersAsync and hidden locations are
 * removed. If it is still shared, only rights are resynced; otherwise rights are cleared, Shared
 * is swapped for Synced, the shell status is refreshed and a sync event is raised.
 */
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Collections;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Status;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using JetBrains.Annotations;
using log4net;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-unshared")]
    [UsedImplicitly]
    public sealed class CollectionUnsharedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionUnsharedEndpoint));
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ICollectionsRestClient _collectionsRestClient;
        private readonly ISyncCustomShellStatusService _shellStatusService;
        private readonly IRightsResource _rightsResource;
        private readonly ICollectionSyncResource _collectionSyncResource;
        private readonly IHiddenLocationPersistence _hiddenLocationPersistence;

        public CollectionUnsharedEndpoint(IRegistryPersistence registryPersistence, ICollectionSyncResource collectionSyncResource, ICollectionsRestClient collectionsRestClient, ISyncCustomShellStatusService shellStatusService, IRightsResource rightsResource, IHiddenLocationPersistence hiddenLocationPersistence)
        {
            _registryPersistence = registryPersistence;
            _collectionSyncResource = collectionSyncResource;
            _collectionsRestClient = collectionsRestClient;
            _shellStatusService = shellStatusService;
            _rightsResource = rightsResource;
            _hiddenLocationPersistence = hiddenLocationPersistence;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            if (collectionEntry == null)
            {
                _logger.Warn($"Won't handle collection unshared timeline event because the collection '{collectionId}' could not be found in the registry");
                // Hidden-location records for the collection and its descendants are cleared even
                // though the collection has no registry entry.
                await _hiddenLocationPersistence.RemoveWithDescendantsAsync(collectionId, cToken);
                return;
            }
            var collections = await _collectionsRestClient.GetCollectionsAsync(userId, new[] { collectionId }, false, cToken);
            // A null list and an empty list both lead to the deletion branch below.
            var collection = collections?.FirstOrDefault();
            if (collection == null)
            {
                // The entry loaded earlier is still used for the sync event after deletion.
                await _collectionSyncResource.DeleteCollectionWithLostFoundButKeepSharedFoldersAsync(collectionEntry, userId, cToken);
                await _hiddenLocationPersistence.RemoveWithDescendantsAsync(collectionId, cToken);
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionEntry, entry));
                return;
            }
            // While the server still reports the collection as shared, no status flag changes and
            // no sync event is raised; only the rights are refreshed.
            if (collection.Shared)
            {
                _logger.Warn($"Collection '{collectionId}' is still shared. Syncing rights.");
                await _rightsResource.SyncCollectionRightWithRemoteAsync(userId, collectionId, cToken);
                return;
            }
            // Rights are cleared before the Shared flag is dropped. The in-memory Status is then
            // updated to match, so the shell refresh and the sync event see the collection as no
            // longer shared.
            await _rightsResource.ClearRightsAsync(collectionId, cToken);
            await _registryPersistence.UpdateStatusByIdAsync(collectionEntry.Id, RegistryStatus.Shared, RegistryStatus.Synced, cToken);
            collectionEntry.Status &= ~RegistryStatus.Shared;
            _shellStatusService.UpdateSyncStatusById(collectionEntry.Id);
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionEntry, entry));
        }
    }
}
