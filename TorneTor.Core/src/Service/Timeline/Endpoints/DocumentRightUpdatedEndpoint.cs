/*
 * Applies a remote change to a document's sharing right for the current user or a group. The
 * handler reads the document, sharee type, right and sharee id from the event. It drops events
 * meant for other users, rights that parse to NONE, MANAGE rights and documents that are not
 * synced. Otherwise it passes the right to the rights resource with a user or group target and
 * raises a sync event.
 */
using System.Threading;
using System.Threading.Tasks;
using log4net;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils.SyncEvents;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-right-updated")]
    public sealed class DocumentRightUpdatedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentRightUpdatedEndpoint));

        private readonly IRightsResource _rightsResource;
        private readonly IDbExecutor _dbExecutor;

        public DocumentRightUpdatedEndpoint(IRightsResource rightsResource, IDbExecutor dbExecutor)
        {
            _rightsResource = rightsResource;
            _dbExecutor = dbExecutor;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            var typeString = entry.GetStringDetail("sharee-type");
            var rightString = entry.GetStringDetail("right");
            var assigneeId = entry.GetStringDetail("sharee-id");

            // Only user-type events are matched against the current user. Example: sharee-type
            // "user" with sharee-id "u2" while userId is "u1" is ignored, whereas a "group" event
            // passes on without any membership check here.
            if (typeString == "user" && userId != assigneeId)
            {
                _logger.Debug($"Ignoring document right update for '{documentId}'. Assignee '{assigneeId}' is not the current user.");
                return;
            }

            var right = rightString.FromString();
            if (right == RegistryRight.NONE)
            {
                _logger.Debug($"Ignoring document right update for '{documentId}'. The right '{rightString}' is not valid.");
                return;
            }

            // MANAGE is filtered out explicitly, so only the remaining non-NONE rights reach
            // UpdateRightsOnEntryAsync.
            if (right == RegistryRight.MANAGE)
            {
                _logger.Debug($"Ignoring document right update for '{documentId}'. The right '{right}' is not processed by this endpoint.");
                return;
            }
            // The lookup runs through the DB executor and takes the first entry with this backend
            // id, with no RegistryType filter.
            var documentEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) => p.LoadFirstByBackendIdAsync(documentId, token), cToken);
            if (documentEntry is null)
            {
                _logger.Debug($"Ignoring document right update for '{documentId}' to right '{right}'. The document is not synced.");
                return;
            }

            _logger.Info($"Document '{documentId}' rights update to '{right}'.");

            // Any sharee type other than exactly "user" is sent as GROUP, together with the
            // event's sharee id.
            await _rightsResource.UpdateRightsOnEntryAsync(documentId, right, typeString == "user" ? RightsShareTargetType.USER : RightsShareTargetType.GROUP, assigneeId, cToken);

            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(documentEntry, entry));
        }
    }
}
