/*
 * Shows a tenant selection dialog from the user settings and asynchronously yields a nullable
 * boolean result.
 */
using System.Threading.Tasks;

using TorneTor.Tray.Controls.Model;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface ITenantSelectionDialogViewModel : IViewModel
    {
        Task<bool?> ShowDialogAsync(UserTenantSelectionSettings settings);
    }
}
