using RestSharp;

namespace TorneTor.Rest.Clients.OAuth;

/// <summary>
/// Token calls made with a token set already held. The responses are returned as they are: the
/// caller checks the status.
/// </summary>
public interface IOAuthRestClient
{
    /// <summary>
    /// Trades the refresh token for a new token set; the old refresh token is spent.
    /// </summary>
    Task<RestResponse<OAuthInfo>> RefreshTokenAsync(OAuthInfo oAuthInfo, CancellationToken cToken);

    /// <summary>
    /// Trades a valid access token for a token set of another user of the same sign-in (another
    /// tenant).
    /// </summary>
    Task<RestResponse<OAuthInfo>> SwapTokenAsync(OAuthInfo oAuthInfo, string targetUserId, CancellationToken cToken);
}
