using System.Threading;
using System.Threading.Tasks;
using TorneTor.Rest.Clients.Tenant;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Sent by the tenant selection form with the tenants the user chose; the reply is the task of
    /// adding them.
    /// </summary>
    public class TenantSelectionFormSubmitted : RequestMessage<Task>
    {
        public TenantData[] SelectedTenants { get; }

        public CancellationToken CancellationToken { get; }

        public TenantSelectionFormSubmitted()
        {
        }

        public TenantSelectionFormSubmitted(TenantData[] selectedTenants, CancellationToken cToken)
        {
            SelectedTenants = selectedTenants;
            CancellationToken = cToken;
        }
    }
}
