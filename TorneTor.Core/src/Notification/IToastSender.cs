/*
 * Shows a toast from its settings, or clears toasts by tag and group.
 */
using TorneTor.Notification;

using Microsoft.Toolkit.Uwp.Notifications;

namespace TorneTor.Notification
{
	public interface IToastSender
	{
		void Show(IToastSettings context);

		void Clear(string tag, string group);
	}
}
