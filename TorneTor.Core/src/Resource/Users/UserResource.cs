/*
 * Reports whether any user exists by asking the user persistence for its row count and testing it
 * against zero.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.User;

namespace TorneTor.Resource.Users {
  public class UserResource : IUserResource {
    private readonly IUserPersistence _userPersistence;

    public UserResource(IUserPersistence userPersistence) {
      _userPersistence = userPersistence;
    }

    public async Task<bool> HasActiveUserAsync(CancellationToken cToken) {
      return await _userPersistence.CountAsync(cToken) > 0;
    }
  }
}
