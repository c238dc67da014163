using TorneTor.Rest.Clients.OAuth;

namespace TorneTor.Utils;

public static class Validator
{
    /// <summary>
    /// Throws an AuthorizationException for a missing token set or one without access or refresh
    /// token, so it is never stored.
    /// </summary>
    public static void ValidateOAuthInfo(OAuthInfo oAuthInfo)
    {
        if (oAuthInfo == null || string.IsNullOrEmpty(oAuthInfo.AccessToken) || string.IsNullOrEmpty(oAuthInfo.RefreshToken))
        {
            throw new AuthorizationException("The server sent no valid token set.");
        }
    }
}
