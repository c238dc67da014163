/*
 * Notification dialog request that adds a severity to the base fields, and whose recipient replies
 * with a plain DialogResult. ToSettings copies all five base values plus the severity into a
 * NotificationDialogSettings.
 */
using TorneTor.Notification;
using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Messaging {
    public class ShowNotificationWindow : ShowDialogWindow<DialogResult> {

        /// <summary>
        /// Holds the enum's zero value after the parameterless constructor; the full constructor
        /// defaults it to NotificationSeverity.INFO.
        /// </summary>
        public NotificationSeverity Severity { get; }


        /// <summary>
        /// Leaves Title and Message null and every flag false.
        /// </summary>
        public ShowNotificationWindow() { }

        public ShowNotificationWindow(string title, string message, bool allowStateChange = false, string stateChangeLabel = null, bool requiresPositiveState = false, NotificationSeverity severity = NotificationSeverity.INFO)
            : base(title, message, allowStateChange, stateChangeLabel, requiresPositiveState) {
            Severity = severity;
        }

        /// <summary>
        /// Arguments follow the constructor's parameter order, with severity last.
        /// </summary>
        public NotificationDialogSettings ToSettings() {
            return new NotificationDialogSettings(this.Title, this.Message, this.AllowStateChange, this.StateChangeLabel, this.RequiresPositiveState, this.Severity);
        }

    }
}
