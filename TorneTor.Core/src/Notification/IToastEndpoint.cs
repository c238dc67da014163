/*
 * Contract for an asynchronous, cancellable handler of toast activation arguments for one
 * ClientToastType.
 */
using Microsoft.Toolkit.Uwp.Notifications;

using TorneTor.Notification;

using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Notification
{
	public interface IToastEndpoint
	{
		ClientToastType Type { get; }

		Task HandleNotificationAsync(ToastArguments arguments, CancellationToken cToken);
	}
}
