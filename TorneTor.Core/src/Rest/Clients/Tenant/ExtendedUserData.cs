using TorneTor.Rest.Clients.User;

namespace TorneTor.Rest.Clients.Tenant;

/// <summary>
/// The signed-in user, as the token names it.
/// </summary>
public class ExtendedUserData : UserData
{
}
