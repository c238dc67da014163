/*
 * Handles the timeline event for an edited external link on a collection. It only checks that the
 * collection named in the event's "collection" detail has a local registry entry and, if so,
 * raises a sync event for it. No registry state is changed, and unknown collections are logged as
 * a warning and ignored.
 */
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using System;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using System.Threading;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-link-edited")]
    public sealed class CollectionExternalLinkEdited : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionExternalLinkEdited));
        private readonly IRegistryPersistence _registryPersistence;

        public CollectionExternalLinkEdited(IRegistryPersistence registryPersistence)
        {
            _registryPersistence = registryPersistence;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            if (collectionEntry == null)
            {
                _logger.Warn($"Ignoring external link edit on collection because the collection {collectionId} does not exist locally.");
                return;
            }
            // The event is raised only for a collection known locally, and is skipped when no
            // handler is subscribed.
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionEntry, entry));
        }
    }
}
