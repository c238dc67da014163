using TorneTor.Rest.Clients.Tenant;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the tenant selection form of the login window to show itself with these tenants
    /// selected.
    /// </summary>
    public class TenantSelectionFormShow
    {
        public TenantData[] TenantSelection { get; }

        public TenantSelectionFormShow()
        {
        }

        public TenantSelectionFormShow(TenantData[] tenantSelection)
        {
            TenantSelection = tenantSelection;
        }
    }
}
