/*
 * Updates the current user's local right on a document when a remote ownership change makes them
 * the new owner or removes them as the previous owner. Events where the owner did not actually
 * change, where the user is neither party, or where the document has no registry entry are logged
 * and ignored. Gaining ownership sets the right to owner directly. Losing it re-syncs the right
 * from the remote, and a false result from that call suppresses the sync event.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils.SyncEvents;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-ownership-changed")]
    public sealed class DocumentOwnershipChangedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentOwnershipChangedEndpoint));
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IRightsResource _rightsResource;

        public DocumentOwnershipChangedEndpoint(IRegistryPersistence registryPersistence, IRightsResource rightsResource)
        {
            _registryPersistence = registryPersistence;
            _rightsResource = rightsResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            var newOwner = entry.GetStringDetail("new-owner");
            var previousOwner = entry.GetStringDetail("previous-owner");

            if (previousOwner == newOwner)
            {
                _logger.Debug("Ignoring ownership change on document '" + documentId + "' because ownership did not change.");
                return;
            }

            // Because equal owners have already returned, at most one of these two flags can be
            // true.
            var ownerShipGranted = userId == newOwner;
            var ownershipRemoved = userId == previousOwner;

            if (!ownerShipGranted && !ownershipRemoved)
            {
                _logger.Debug($"Ignoring ownership change on document '{documentId}' because user '{userId}' is not involved.");
                return;
            }

            var registryEntry = await _registryPersistence.LoadFirstByBackendIdAsync(documentId, cToken);

            if (registryEntry == null)
            {
                _logger.Debug("Ignoring ownership change on document '" + documentId + "' because it does not (yet) exist locally.");
                return;
            }

            // The else branch covers ownership being removed. A false result from the remote sync
            // returns early, and no notification is raised.
            if (ownerShipGranted)
            {
                await _rightsResource.UpdateRightToOwnerAsync(registryEntry, cToken);
            }
            else if (!await _rightsResource.SyncDocumentRightWithRemoteAsync(userId, documentId, cToken))
            {
                return;
            }

            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(registryEntry, entry));
        }
    }
}
