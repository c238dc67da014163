/*
 * From user persistence, OAuth info and a user id, produces extended user data for that user.
 */
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.User;

public interface IFixTenantOAuthAction
{
    Task<ExtendedUserData> ExecuteAsync(IUserPersistence userPersistence, OAuthInfo oAuthInfo, string userId, CancellationToken cToken);
}
