using TorneTor.Rest.Clients.Tenant;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// The outcome of the login window: TenantInfo is null when no login took place.
    /// </summary>
    public record ShowLoginWindowResult(bool Success, UserLoginTenantInfo TenantInfo);
}
