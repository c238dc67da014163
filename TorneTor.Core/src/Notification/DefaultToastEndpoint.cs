/*
 * Handles activations of default toasts by doing nothing, so clicking such a toast triggers no
 * action.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace TorneTor.Notification
{
    public class DefaultToastEndpoint : IToastEndpoint
    {
        public ClientToastType Type => ClientToastType.DEFAULT;
        
        public Task HandleNotificationAsync(ToastArguments arguments, CancellationToken cToken)
        {
            return Task.CompletedTask;
        }
    }
}
