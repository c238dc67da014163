/*
 * Handles a document being unshared from the current user directly or from a group the user
 * belongs to. The event names either a user or a group. A user must equal the current user, and a
 * group must have the current user as a member; otherwise the event is ignored, as is an event
 * naming neither. Accepted events go to a shared handler that checks the document is synced and
 * re-syncs its right from the server, raising a sync event only when that right changed.
 */
using System.Threading;
using System.Threading.Tasks;
using log4net;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils.SyncEvents;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-unshared")]
    public sealed class DocumentUnsharedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentUnsharedEndpoint));

        private readonly IRightsResource _rightsResource;
        private readonly IUserGroupPersistence _userGroupPersistence;
        private readonly IDbExecutor _dbExecutor;

        public DocumentUnsharedEndpoint(IRightsResource rightsResource,IUserGroupPersistence userGroupPersistence, IDbExecutor dbExecutor)
        {
            _rightsResource = rightsResource;
            _userGroupPersistence = userGroupPersistence;
            _dbExecutor = dbExecutor;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            // The document id is read with GetStringDetail, while user and group use the OrNull
            // variants because an event names only one of them.
            var documentId = entry.GetStringDetail("document-id");
            var shareUserId = entry.GetStringDetailOrNull("user");
            var unShareFromGroupId = entry.GetStringDetailOrNull("group");

            // Check 'user' first because that is more often processed.
            if (shareUserId != null)
            {
                // When a user is named, the group value is not looked at, even if the event
                // carries one.
                if (userId != shareUserId)
                {
                    _logger.Debug($"Ignoring document un-share for '{documentId}'. The user '{shareUserId}' is not the current user.");
                    return;
                }

                await HandleDocumentShareRemoved(entry, userId, documentId, cToken);
            }
            else if (unShareFromGroupId == null)
            {
                _logger.Debug($"Ignoring document un-share for '{documentId}'. No user or group provided in timeline event.");
                return;
            }
            else
            {
                // Group membership is checked against the persisted user-group data, not asked of
                // the server.
                if (await _userGroupPersistence.IsUserGroupMemberAsync(userId, unShareFromGroupId, cToken) == false)
                {
                    _logger.Debug($"Ignoring document un-share for '{documentId}'. The user '{userId}' is not a member of group '{unShareFromGroupId}'.");
                    return;
                }

                await HandleDocumentShareRemoved(entry, userId, documentId, cToken);
            }
        }

        /// <summary>
        /// Shared by the user and group paths: both reach the same lookup and right resync once the
        /// event is known to concern the current user.
        /// </summary>
        private async Task HandleDocumentShareRemoved(TimelineEntry entry, string userId, string documentId, CancellationToken cToken)
        {
            // The first entry with this backend id is loaded through the DB executor, with no
            // RegistryType filter.
            var documentEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) => p.LoadFirstByBackendIdAsync(documentId, token), cToken);
            if (documentEntry is null)
            {
                _logger.Debug($"Ignoring document un-share for '{documentId}'. The document is not synced.");
                return;
            }

            // The current right is pulled from the remote for this user rather than taken from the
            // event, so user and group unshares are resolved the same way.
            var rightUpdated = await _rightsResource.SyncDocumentRightWithRemoteAsync(userId, documentId, cToken);
            if (rightUpdated == false)
            {
                // A false result means the local right did not change, so no sync event is raised.
                return;
            }

            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(documentEntry, entry));
        }
    }
}
