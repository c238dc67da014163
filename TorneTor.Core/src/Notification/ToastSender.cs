/*
 * Sends prepared toasts to Windows, removes them from notification history on request, and
 * attaches handlers to each toast it shows. A failed show is logged, and the case where the user
 * has disabled notifications is logged separately. A dismissed toast whose data marks it for
 * removal is taken out of history at once.
 */
using log4net;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Runtime.InteropServices;
using Windows.UI.Notifications;

namespace TorneTor.Notification
{
    public class ToastSender : IToastSender
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(ToastSender));

        /// <summary>
        /// These are compared with the facility and code of the failure's HRESULT to recognise that
        /// notifications are disabled.
        /// </summary>
        private const int FACILITY_WPN = 0x3E;
        private const uint WPN_E_NOTIFICATION_DISABLED = 0x00000111;

        public void Show(IToastSettings context)
        {
            _logger.Debug($"Showing notification to user with message '{context.Message}' (Severity: {context.Severity} Type: {context.Type})");

            // The callback receives each toast that PrepareAndShow builds, so the handlers are
            // attached per toast.
            context.PrepareAndShow(toast =>
            {
                toast.Failed += OnShowBalloonTipFailed;
                toast.Dismissed += OnBalloonTipDismissed;
            });
        }
        
        public void Clear(string tag, string group)
        {
            try
            {
                // Failures are logged rather than thrown, so clearing a toast never stops the
                // caller.
                ToastNotificationManagerCompat.History.Remove(tag, group);
            }
            catch(Exception e)
            {
                _logger.Warn($"Failed to clear notifications with tag '{tag}' and group '{group}'", e);
            }
        }

        private void OnBalloonTipDismissed(ToastNotification sender, ToastDismissedEventArgs args)
        {
            // Data may be null. Only toasts that carry this key in their data are removed.
            if (sender.Data != null && sender.Data.Values.ContainsKey("RemoveDirectlyAfterDismiss"))
            {
                ToastNotificationManagerCompat.History.Remove(sender.Tag, sender.Group);
            }
        }


        private void OnShowBalloonTipFailed(ToastNotification toast, ToastFailedEventArgs args)
        {
            if (args.ErrorCode is COMException comEx)
            {
                var hResult = Vanara.PInvoke.HRESULT.FromException(comEx);
                if(hResult.Facility == (Vanara.PInvoke.HRESULT.FacilityCode)FACILITY_WPN && hResult.Code == WPN_E_NOTIFICATION_DISABLED)
                {
                    _logger.Warn("Notifications have been disabled by the user. Cannot show notification.");
                    return;
                }
            }
            
            _logger.Warn("Failed to show notification", args.ErrorCode);
        }
    }
}
