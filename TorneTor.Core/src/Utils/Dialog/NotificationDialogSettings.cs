/*
 * Notification-dialog settings: everything goes to DialogSettings except Severity, which defaults
 * to INFO when omitted.
 */
using TorneTor.Notification;

namespace TorneTor.Utils.Dialog
{
    public record NotificationDialogSettings(
        string Title,
        string Message,
        bool AllowStateChange = false,
        string StateChangeLabel = null,
        bool RequirePositiveState = false,
        NotificationSeverity Severity = NotificationSeverity.INFO)
        : DialogSettings(Title, Message, AllowStateChange, StateChangeLabel, RequirePositiveState)
    {
    }

}
