using TorneTor.Rest.Clients.OAuth;
using RestSharp;

namespace TorneTor.Rest.Clients;

/// <summary>
/// Refreshes expired tokens and records account errors (blocked, deleted, guest) that the server
/// reports in its answers.
/// </summary>
public interface IRestClientErrorHandler
{
    /// <summary>
    /// Returns null when the token could not be refreshed.
    /// </summary>
    Task<OAuthInfo> RefreshTokenAsync(OAuthInfo oAuthInfo, CancellationToken cToken);

    Task ValidateResponseAsync(RestResponse result, CancellationToken cToken);
}
