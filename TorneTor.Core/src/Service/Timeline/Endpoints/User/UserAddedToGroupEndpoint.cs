/*
 * Applies a user-added-to-group event to local group sync, but only when the event names the
 * current user; events about other users are logged at debug level and dropped.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Resource.Groups;
using TorneTor.Rest.Clients.Timeline;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints.User
{
    [TimelineEndpoint("user-added-to-group")]
    public sealed class UserAddedToGroupEndpoint : TimelineEventEndpoint
    {
        private readonly IUserGroupSyncResource _userGroupSyncResource;
        private readonly ILog _logger = LogManager.GetLogger(typeof (UserAddedToGroupEndpoint));

        public UserAddedToGroupEndpoint(IUserGroupSyncResource userSyncResource)
        {
            _userGroupSyncResource = userSyncResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var eventUserId = entry.GetStringDetail("user");
            var groupId = entry.GetStringDetail("group");
            // Ordinal, case-sensitive string comparison, so ids that differ only in case count as
            // different users.
            if (userId != eventUserId)
            {
                _logger.Debug($"Other user '{eventUserId}' has been added to group '{groupId}'.");

                return;
            }

            await _userGroupSyncResource.UserAddedToGroupAsync(userId, groupId, cToken);
        }
    }
}
