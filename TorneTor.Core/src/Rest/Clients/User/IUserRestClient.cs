using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;

namespace TorneTor.Rest.Clients.User;

public interface IUserRestClient
{
    /// <summary>
    /// The user the token belongs to; the token need not be stored yet.
    /// </summary>
    Task<ExtendedUserData> GetLoggedInUserDataAsync(OAuthInfo oAuthInfo, CancellationToken cToken);

    /// <summary>
    /// Another user of the tenant; null when not known.
    /// </summary>
    Task<BaseUserData> GetUserDataAsync(string userId, string otherUserId, CancellationToken cToken);

    /// <summary>
    /// A user of the tenant with the named field filled ("groups"); null when not known.
    /// </summary>
    Task<FullUserData> GetUserDataFieldAsync(string userId, string otherUserId, string field, CancellationToken cToken);
}
