/*
 * Shows a notification from its settings and returns a dialog result.
 */
using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface INotificationViewModel : IDialogBaseViewModel
    {
        DialogResult Show(NotificationDialogSettings settings);
    }
}
