using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Multi-selection action over registry entries, with toast helpers that stay quiet for
    /// multiselects.
    /// </summary>
    public abstract class AMultiRegistryEntryContextMenuAction : AMultiPayloadContextMenuAction<RegistryEntry> {
        /// <summary>
        /// Shows a toast only if this action is handling one entry.
        /// </summary>
        protected void ShowErrorToastIfSingleSelect(string message, RegistryEntry entry) {
            if (IsMultiselect) {
                return;
            }
            Notification.Notifications.ShowToast?.Invoke(Notification.ToastSettings.EntryError(message, entry));
        }

        /// <summary>
        /// Shows a toast only if this action is handling one entry.
        /// </summary>
        protected void ShowWarnToastIfSingleSelect(string message, RegistryEntry entry) {
            if (IsMultiselect) {
                return;
            }
            Notification.Notifications.ShowToast?.Invoke(Notification.ToastSettings.EntryWarn(message, entry));
        }
    }
}
