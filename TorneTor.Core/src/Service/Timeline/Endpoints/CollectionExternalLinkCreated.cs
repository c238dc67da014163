/*
 * Marks a locally synced collection as Linked when the timeline reports that an external link was
 * created on it. The collection is looked up by the backend ID in the entry's "collection" detail,
 * and if it is absent the event is only logged. Otherwise the status is set by backend ID, the
 * shell sync status is refreshed by registry ID and a sync event is raised.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Status;
using TorneTor.Utils.SyncEvents;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-link-created")]
    public sealed class CollectionExternalLinkCreated : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(CollectionExternalLinkCreated));

        public CollectionExternalLinkCreated(IRegistryPersistence registryPersistence, ISyncCustomShellStatusService syncCustomShellStatusService)
        {
            _registryPersistence = registryPersistence;
            _syncCustomShellStatusService = syncCustomShellStatusService;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            string collectionId = entry.GetStringDetail("collection");
            RegistryEntry collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);

            // Without a registry entry there is no status to change and no registry ID for the
            // shell update, so processing stops here.
            if (collectionEntry == null)
            {
                _logger.Warn($"Ignoring external link creation on collection because the collection {collectionId} does not exist locally.");
                return;
            }

            // Don't remove existing child entries, just modify collection entry
            await _registryPersistence.UpdateStatusByBackendIdAsync(collectionId, RegistryStatus.NONE, RegistryStatus.Linked, cToken);
            _syncCustomShellStatusService.UpdateSyncStatusById(collectionEntry.Id, nameof(ProcessEventAsync));
            Notification.Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionEntry, entry));
        }
    }
}
