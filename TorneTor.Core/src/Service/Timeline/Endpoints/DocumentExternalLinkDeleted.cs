/*
 * Handles a timeline event reporting an external link deleted from a document. All registry
 * entries with the document's backend id are loaded; a null or empty result logs a warning and
 * stops. Otherwise Linked is cleared and NEEDS_ICON_UPDATE set for that backend id, shell status
 * is refreshed for each loaded entry, and one sync event is raised.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Status;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using Ninject;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-link-deleted")]
    public sealed class DocumentExternalLinkDeleted : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentExternalLinkDeleted));

        public DocumentExternalLinkDeleted(IRegistryPersistence registryPersistence, ISyncCustomShellStatusService syncCustomShellStatusService)
        {
            _registryPersistence = registryPersistence;
            _syncCustomShellStatusService = syncCustomShellStatusService;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            // Every registry entry sharing this backend id is returned and later updated.
            var affectedEntries = await _registryPersistence.LoadByBackendIdAsync(documentId, cToken);
            if (affectedEntries == null || !affectedEntries.Any())
            {
                _logger.Warn("Ignoring external link deletion on document because the document " + documentId +
                             " does not exist locally.");
                return;
            }

            // Clears Linked on all matching entries and sets NEEDS_ICON_UPDATE, unlike link
            // creation, which sets both.
            await _registryPersistence.UpdateStatusByBackendIdAsync(documentId,
                RegistryStatus.Linked, RegistryStatus.NEEDS_ICON_UPDATE, cToken);

            // The ids come from the entries loaded before the status update, while the update
            // itself goes by backend id.
            _syncCustomShellStatusService.UpdateSyncStatusByIds(affectedEntries.Select(o => o.Id), nameof(ProcessEventAsync));

            // Only the first entry is reported, even when the document is registered in several
            // places.
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(affectedEntries.First(), entry));
        }
    }
}
