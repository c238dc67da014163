using TorneTor.Tray.Controls.Model;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the window manager to show the tenant selection dialog; the reply completes when the
    /// dialog closes.
    /// </summary>
    public class ShowTenantSelectionDialogWindow : AsyncRequestMessage<bool?>
    {
        public UserTenantSelectionSettings Settings { get; }

        public ShowTenantSelectionDialogWindow()
        {
        }

        public ShowTenantSelectionDialogWindow(UserTenantSelectionSettings settings)
        {
            Settings = settings;
        }
    }
}
