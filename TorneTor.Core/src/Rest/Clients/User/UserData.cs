using TorneTor.Rest.Clients.Groups;

namespace TorneTor.Rest.Clients.User;

/// <summary>
/// What any user may learn about another user of the tenant.
/// </summary>
public class BaseUserData
{
    public string Id { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    /// <summary>
    /// The name to show.
    /// </summary>
    public string Nameplate { get; set; }
}

/// <summary>
/// A user account as the server sends it and as the User table stores it.
/// </summary>
public class UserData : BaseUserData
{
    public string Email { get; set; }

    public string TenantId { get; set; }

    /// <summary>
    /// "active", "blocked" or "deleted".
    /// </summary>
    public string Status { get; set; }

    /// <summary>
    /// "user", "admin" or "guest".
    /// </summary>
    public string Role { get; set; }

    /// <summary>
    /// Local: the id of the last stored timeline entry.
    /// </summary>
    public string LastTimelineId { get; set; }

    /// <summary>
    /// Local: the default account of its e-mail.
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Local: the account is synced.
    /// </summary>
    public bool Syncing { get; set; }

    public bool IsActive => Status == "active";

    public bool IsAdmin => Role == "admin";

    public bool IsGuest => Role == "guest";
}

/// <summary>
/// A user with the groups they belong to.
/// </summary>
public class FullUserData : UserData
{
    public List<Group> Groups { get; set; }
}
