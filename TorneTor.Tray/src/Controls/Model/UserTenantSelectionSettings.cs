/*
 * Flags for tenant selection; Default turns logout, login and tenant-list sorting off.
 */
namespace TorneTor.Tray.Controls.Model
{
    public record struct UserTenantSelectionSettings(bool IsLogoutEnabled, bool IsLoginEnabled, bool SortTenantList)
    {
        public static UserTenantSelectionSettings Default => new(false, false, false);
    }
}
