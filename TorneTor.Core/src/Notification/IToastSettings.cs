/*
 * Describes one toast by message, severity and type, with a settable flag that suppresses its
 * popup.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace TorneTor.Notification
{
	public interface IToastSettings
	{
		bool SuppressPopup { get; set; }
		string Message { get; }
		NotificationSeverity Severity { get; }
		ClientToastType Type { get; }

		void PrepareAndShow(CustomizeToast customizeToast);
	}
}
