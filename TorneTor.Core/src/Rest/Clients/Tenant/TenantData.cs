using TorneTor.Model.Tenant;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;

namespace TorneTor.Rest.Clients.Tenant;

/// <summary>
/// A tenant the sign-in has an account in, with that account.
/// </summary>
public class TenantData : ITenantBaseData
{
    public string Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// "active" or "expired".
    /// </summary>
    public string Status { get; set; }

    public bool Expired { get; set; }

    /// <summary>
    /// The sign-in's account in this tenant.
    /// </summary>
    public UserData User { get; set; }

    public string LogName => $"'{Obfuscator.Path(Name)}' ({Id})";

    /// <summary>
    /// An expired tenant is not synced.
    /// </summary>
    public bool IsSyncable()
    {
        return !Expired;
    }
}

/// <summary>
/// The tenants of a sign-in and the one to use by default.
/// </summary>
public class TenantResponse
{
    public string DefaultTenantId { get; set; }

    public TenantData[] Tenants { get; set; }
}

/// <summary>
/// Outcome of a sign-in: the tenants added, those already known under another account, and the
/// default tenant.
/// </summary>
public class UserLoginTenantInfo(TenantData[] addedTenants, TenantData[] duplicateTenants, string defaultTenantId)
{
    public TenantData[] AddedTenants { get; } = addedTenants;

    public TenantData[] DuplicateTenants { get; } = duplicateTenants;

    public string DefaultTenantId { get; } = defaultTenantId;

    public bool HasAddedTenants => AddedTenants.Length > 0;

    public bool HasDuplicateTenants => DuplicateTenants.Length > 0;
}
