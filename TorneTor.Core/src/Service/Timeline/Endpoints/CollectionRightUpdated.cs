/*
 * Applies a change to a collection right for a user or a group. The event names the collection,
 * the sharee type and id, and the right as a string. Events of type "user" for other users, a
 * right that maps to NONE, the OWNER right and collections unknown locally are all ignored with a
 * debug log. Accepted changes go to the rights resource with the sharee type mapped to USER or
 * GROUP, then a sync event is raised.
 */
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils.SyncEvents;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-right-updated")]
    public sealed class CollectionRightUpdated : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionRightUpdated));
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IRightsResource _rightsResource;

        public CollectionRightUpdated(IRegistryPersistence registryPersistence, IRightsResource rightsResource)
        {
            _registryPersistence = registryPersistence;
            _rightsResource = rightsResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var type = entry.GetStringDetail("sharee-type");
            var rightString = entry.GetStringDetail("right");
            var assigneeId = entry.GetStringDetail("sharee-id");
            // Only "user" events are filtered by assignee; events of any other type pass this
            // check whatever their id.
            if (type == "user" && userId != assigneeId)
            {
                _logger.Debug($"Ignoring collection right update for '{collectionId}'. Assignee '{assigneeId}' is not the current user.");
                return;
            }
            var right = RegistryRightExtensions.FromString(rightString);
            // NONE is treated as an invalid right and the event is dropped.
            if (right == RegistryRight.NONE)
            {
                _logger.Debug($"Ignoring collection right update for '{collectionId}'. The right '{rightString}' is not valid.");
                return;
            }
            // OWNER is not applied here; ownership arrives through the ownership-changed event,
            // which sets owner rights itself.
            if (right == RegistryRight.OWNER)
            {
                _logger.Debug($"Ignoring collection right update for '{collectionId}'. The right '{right}' is not processed by this endpoint.");
                return;
            }
            var collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            if (collectionEntry == null)
            {
                _logger.Debug($"Ignoring collection right update for collection '{collectionId}'. The collection does not exist locally.");
                return;
            }
            // The log shows the right stored on the local entry before the update next to the
            // incoming one.
            _logger.Info($"Collection rights update for {collectionEntry.LogName} from '{collectionEntry.Right}' to '{right}'.");
            // The rights resource is called with the backend collection id, not the local entry
            // Id. Every type other than "user" is passed as GROUP.
            await _rightsResource.UpdateRightsOnEntryAsync(collectionId, right, type == "user" ? RightsShareTargetType.USER : RightsShareTargetType.GROUP, assigneeId, cToken);
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionEntry, entry));
        }
    }
}
