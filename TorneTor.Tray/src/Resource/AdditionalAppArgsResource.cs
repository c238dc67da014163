/*
 * Handles the extra command-line switches the tray app was started with; a null or empty list
 * returns at once. The checks run in a fixed order. /autostart first waits for the configured
 * startup delay. /notifyUpdated then shows an informational update-complete toast, and
 * /notifyUpdatedWithReboot shows the same text as a warning with a reboot footer. Toasts therefore
 * appear only after any delay has finished, and both appear if both switches are given.
 */
using TorneTor.Config;
using TorneTor.Localization.Features.App;
using TorneTor.Notification;
using TorneTor.Resources;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Resource
{
    public class AdditionalAppArgsResource : IAdditionalAppArgsResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(AdditionalAppArgsResource));

        public async Task HandleAdditionalAppArgsAsync(List<string> arguments, CancellationToken cToken)
        {
            if (arguments == null || arguments.Count == 0)
            {
                return;
            }

            // IndexOf on the list uses default string equality, so each switch must match exactly
            // and case-sensitively.
            var argumentList = arguments.ToList();

            // App has been started by startup task when /autostart is present
            if (argumentList.IndexOf("/autostart") != -1)
            {
                _logger.Info("App has been launched by the startup task. Not manually.");
                await DeferApplicationStartAsync(cToken);
            }

            if (argumentList.IndexOf("/notifyUpdated") != -1)
            {
                // ShowToast may be unassigned; the null-conditional call then shows nothing and
                // raises no error.
                Notifications.ShowToast?.Invoke(ToastSettings.Info(string.Format(AppMessages.NotificationUpdateComplete, Assets.ApplicationName, Constants.ApplicationVersion), tag: null, expiresOnReboot: true));
            }

            if (argumentList.IndexOf("/notifyUpdatedWithReboot") != -1)
            {
                Notifications.ShowToast?.Invoke(ToastSettings.Warn(string.Format(AppMessages.NotificationUpdateComplete, Assets.ApplicationName, Constants.ApplicationVersion), expiresOnReboot: true, footer: AppMessages.NotificationUpdateRequiresReboot));
            }
        }

        /// <summary>
        /// A delay of zero skips both the log line and Task.Delay. If cToken is cancelled, the
        /// delay task ends as cancelled and the awaiting caller stops before reaching the toast
        /// checks.
        /// </summary>
        private Task DeferApplicationStartAsync(CancellationToken cToken)
        {
            if (Constants.AppStartupDelayOnAutoStart == 0)
            {
                return Task.CompletedTask;
            }

            _logger.Info($"Deferring application start by {Constants.AppStartupDelayOnAutoStart}ms due to auto start...");

            return Task.Delay(Constants.AppStartupDelayOnAutoStart, cToken);
        }
    }
}
