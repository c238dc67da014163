/*
 * Handles a timeline event reporting an external link created on a document. All registry entries
 * with the document's backend id are loaded; a null or empty result logs a warning and stops.
 * Otherwise the Linked and NEEDS_ICON_UPDATE status flags are set for that backend id, shell
 * status is refreshed for each loaded entry, and one sync event is raised.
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
    [TimelineEndpoint("document-link-created")]
    public sealed class DocumentExternalLinkCreated : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentExternalLinkCreated));

        public DocumentExternalLinkCreated(IRegistryPersistence registryPersistence, ISyncCustomShellStatusService syncCustomShellStatusService)
        {
            _registryPersistence = registryPersistence;
            _syncCustomShellStatusService = syncCustomShellStatusService;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            // Every registry entry sharing this backend id is returned, whatever place the
            // document is registered in.
            var affectedEntries = await _registryPersistence.LoadByBackendIdAsync(documentId, cToken);
            if (affectedEntries == null || !affectedEntries.Any())
            {
                _logger.Warn("Ignoring external link creation on document because the document " + documentId +
                             " does not exist locally.");
                return;
            }

            // Clears no status flags, and sets Linked and NEEDS_ICON_UPDATE on all matching
            // entries.
            await _registryPersistence.UpdateStatusByBackendIdAsync(documentId,
                RegistryStatus.NONE, RegistryStatus.Linked | RegistryStatus.NEEDS_ICON_UPDATE, cToken);

            // The ids come from the entries loaded before the status update, while the update
            // itself goes by backend id.
            _syncCustomShellStatusService.UpdateSyncStatusByIds(affectedEntries.Select(o => o.Id), nameof(ProcessEventAsync));

            // Only the first entry is reported, even when the document is registered in several
            // places.
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(affectedEntries.First(), entry));
        }
    }
}
