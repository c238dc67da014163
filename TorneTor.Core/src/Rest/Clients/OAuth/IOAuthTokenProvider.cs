using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Rest.Clients.OAuth
{
    /// <summary>
    /// Exchanges an authorization code for an OAuth token set.
    /// </summary>
    public interface IOAuthTokenProvider
    {

        /// <summary>
        /// Requests a new OAuth token set for the user associated with the given authorization code.
        /// </summary>
        /// <param name="code">The authorization code provided by the authorization server.</param>
        /// <param name="cToken">A cancellation token to cancel the operation.</param>
        /// <returns>An <see cref="OAuthInfo"/> instance containing the new OAuth token set.</returns>
        Task<OAuthInfo> GetOAuthTokenForCodeAsync(string code, CancellationToken cToken);
    }
}
