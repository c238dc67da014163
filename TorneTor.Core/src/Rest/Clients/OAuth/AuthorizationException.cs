namespace TorneTor.Rest.Clients.OAuth;

/// <summary>
/// No usable token set for a user.
/// </summary>
[Serializable]
public class AuthorizationException(string message) : Exception(message);
