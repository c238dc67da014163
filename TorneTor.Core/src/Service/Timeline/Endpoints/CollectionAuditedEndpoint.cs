/*
 * Reacts to a timeline entry saying auditing was enabled on a collection. For a collection missing
 * from the registry, it only clears that collection and its descendants from the hidden-location
 * store. For a synced collection, it adds the Audited status and refreshes the shell status. If
 * someone other than the current user enabled auditing, it then asks the backend whether the user
 * still has to opt in. It deletes the local collection when the user does, or when the backend no
 * longer returns the collection. For a synced collection, a sync event is raised at the end in
 * both cases.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Status;
using TorneTor.Resource.Collections;
using TorneTor.Persistence.LocationVisibility;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-auditing-enabled")]
    public sealed class CollectionAuditedEndpoint : TimelineEventEndpoint
    {
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ICollectionRestClient _collectionRestClient;
        private readonly ICollectionSyncResource _collectionSyncResource;
        private readonly IHiddenLocationPersistence _hiddenLocationPersistence;

        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(CollectionAuditedEndpoint));

        public CollectionAuditedEndpoint(IRegistryPersistence registryPersistence, ICollectionRestClient collectionRestClient,
            ICollectionSyncResource collectionSyncResource, ISyncCustomShellStatusService syncCustomShellStatusService,
            IHiddenLocationPersistence hiddenLocationPersistence)
        {
            _registryPersistence = registryPersistence;
            _collectionRestClient = collectionRestClient;
            _collectionSyncResource = collectionSyncResource;
            _syncCustomShellStatusService = syncCustomShellStatusService;
            _hiddenLocationPersistence = hiddenLocationPersistence;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            string collectionId = entry.GetStringDetail("collection");

            RegistryEntry syncedCollection = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            if (syncedCollection == null)
            {
                _logger.Debug($"Ignoring auditing event for collection '{collectionId}'. The collection is not synced.");
                // One things is that this location was hidden because it was unaudited, then the auditing event arrives.
                // What we can't know is if the location was hidden by the user explicitly.
                await _hiddenLocationPersistence.RemoveWithDescendantsAsync(collectionId, cToken);
                return;
            }

            // The status is written before the opt-in check, so the Audited flag is set even when
            // the collection is deleted right afterwards.
            await _registryPersistence.UpdateStatusByIdAsync(syncedCollection.Id, RegistryStatus.NONE, RegistryStatus.Audited, cToken);
            _syncCustomShellStatusService.UpdateSyncStatusById(syncedCollection.Id, nameof(ProcessEventAsync));

            // When the current user enabled auditing, no backend call is made and the collection
            // is kept.
            if (entry.Creator != userId)
            {
                await TestCollectionDeletionDueToOptInAsync(userId, syncedCollection, cToken);
            }
            else
            {
                _logger.Info($"Collection {syncedCollection.LogName} auditing was enabled by the current user.");
            }
            Notification.Notifications.SyncEventOccurredAsync?.Invoke(Utils.SyncEvents.SyncEvent.FromTimelineEvent(syncedCollection, entry));
        }

        /// <summary>
        /// Ends in deletion unless the backend returns the collection with NeedToOptIn false. A
        /// NotFoundException is read as the user having opted out and also falls through to the
        /// delete. Any other exception propagates and skips the delete.
        /// </summary>
        private async Task TestCollectionDeletionDueToOptInAsync(string userId, RegistryEntry collectionEntry, CancellationToken cToken)
        {
            try
            {
                var collectionData = await _collectionRestClient.GetCollectionAsync(userId, collectionEntry.BackendId, cToken);
                if (!collectionData.NeedToOptIn)
                {
                    _logger.Info($"Collection {collectionEntry.LogName} auditing was enabled and user already opt-into auditing.");
                    return;
                }

                _logger.Info($"Collection {collectionEntry.LogName} auditing was enabled and user still needs to opt-into auditing. Collection will be removed.");
            }
            catch (Rest.Exceptions.NotFoundException)
            {
                _logger.Info($"Collection {collectionEntry.LogName} auditing was enabled and user opted-out of auditing. Collection will be removed.");
            }

            // After deleting the collection, the hidden-location records for its backend ID and
            // descendants are removed, so no hidden entries remain for a collection that is gone.
            await _collectionSyncResource.DeleteCollectionAsync(collectionEntry, userId, null, null, cToken);
            await _hiddenLocationPersistence.RemoveWithDescendantsAsync(collectionEntry.BackendId, cToken);
        }
    }
}
