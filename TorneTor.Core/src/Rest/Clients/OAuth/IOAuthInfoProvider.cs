namespace TorneTor.Rest.Clients.OAuth;

/// <summary>
/// The stored token set of a user, for the REST clients to act on the user's behalf.
/// </summary>
public interface IOAuthInfoProvider
{
    Task<OAuthInfo> GetOAuthInfoAsync(string userId, CancellationToken cToken);
}
