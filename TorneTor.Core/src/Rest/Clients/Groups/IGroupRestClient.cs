namespace TorneTor.Rest.Clients.Groups;

public interface IGroupRestClient
{
    /// <summary>
    /// Null when the group is not known in the user's tenant.
    /// </summary>
    Task<Group> GetGroupAsync(string userId, string groupId, CancellationToken cToken);
}
