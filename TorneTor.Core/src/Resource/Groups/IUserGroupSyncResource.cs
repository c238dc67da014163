namespace TorneTor.Resource.Groups;

/// <summary>
/// The added and removed notifications are keyed by user and group id.
/// UpdateGroupInformationForUserAsync refreshes every group of one user.
/// </summary>
public interface IUserGroupSyncResource
{
    Task UserAddedToGroupAsync(string userId, string groupId, CancellationToken cToken);
    Task UserRemovedFromGroupAsync(string userId, string groupId, CancellationToken cToken);

    /// <summary>
    /// Updates group information for one user at a time.
    /// </summary>
    Task UpdateGroupInformationForUserAsync(string userId, CancellationToken cToken);

    /// <summary>
    ///     Checks whether the user with given backendId is a member of the group with the given backend id
    /// </summary>
    /// <param name="userId">backendId of the user</param>
    /// <param name="groupId">backendId of the group</param>
    /// <returns>true if user is a member of given group, false otherwise</returns>
    Task<bool> IsUserGroupMemberAsync(string userId, string groupId, CancellationToken cToken);

    /// <summary>
    /// Checks whether the provided groupId matches any locally synchronized groups
    /// </summary>
    /// <param name="groupId">id of the group that should be checked</param>
    /// <returns>true if the provided group id maps to an empty data entry, false otherwise.</returns>
    Task<bool> GroupExistsLocallyAsync(string groupId, CancellationToken cToken);
}
