/*
 * Handles a timeline event reporting an edited external link on a document. It makes no registry
 * or status change; it only raises a sync event for the first registry entry with the document's
 * backend id, and logs a warning when no entry exists.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using Ninject;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-link-edited")]
    public sealed class DocumentExternalLinkEdited : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentExternalLinkEdited));

        public DocumentExternalLinkEdited(IRegistryPersistence registryPersistence)
        {
            _registryPersistence = registryPersistence;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            var affectedEntries = await _registryPersistence.LoadByBackendIdAsync(documentId, cToken);
            if (affectedEntries == null || !affectedEntries.Any())
            {
                _logger.Warn("Ignoring external link edit on document because the document " + documentId +
                             " does not exist locally.");
                return;
            }

            // Unlike link creation and deletion, no status flags or shell status change here; one
            // event is raised, for the first entry only.
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(affectedEntries.First(), entry));
        }
    }
}
