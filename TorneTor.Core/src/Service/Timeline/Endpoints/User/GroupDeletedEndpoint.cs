/*
 * Handles a group-deleted event by treating the current user as removed from the group named in
 * the entry's "group" detail.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Resource.Groups;
using TorneTor.Rest.Clients.Timeline;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints.User
{
    [TimelineEndpoint("group-deleted")]
    public sealed class GroupDeletedEndpoint : TimelineEventEndpoint
    {
        private readonly IUserGroupSyncResource _userGroupSyncResource;

        public GroupDeletedEndpoint(IUserGroupSyncResource groupSyncResource)
        {
            _userGroupSyncResource = groupSyncResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var groupId = entry.GetStringDetail("group");
            // Uses the same resource call as UserRemovedFromGroupEndpoint, and does not compare
            // against a "user" detail.
            await _userGroupSyncResource.UserRemovedFromGroupAsync(userId, groupId, cToken);
        }
    }
}
