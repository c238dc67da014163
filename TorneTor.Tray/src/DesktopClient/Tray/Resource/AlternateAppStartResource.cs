/*
 * Reacts to command-line switches passed at launch. An auto-start switch delays startup by a
 * configured number of milliseconds. The update switches raise an informational or a warning toast
 * that names the app and its version. The delay is awaited before any toast is shown, and the
 * method returns false on every path.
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

namespace DesktopClient.Tray.Resource
{
    public class AlternateAppStartResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(AlternateAppStartResource));

        public async Task<bool> HandleAlternateAppStartAsync(List<string> arguments, CancellationToken cToken)
        {
            // A null or empty list skips every switch check and returns the same false result.
            if (arguments == null || arguments.Count == 0)
            {
                return false;
            }

            var argumentList = arguments.ToList();
            // Switches match only by exact, case-sensitive equality, and each check runs
            // independently of the others.
            if (argumentList.IndexOf("/autostart") != -1)
            {
                _logger.Info("App has been launched by the startup task. Not manually.");
                await DeferApplicationStartAsync(cToken);
            }

            if(argumentList.IndexOf("/notifyUpdated") != -1)
            {
                // we are running after update, this is for informational purposes
                Notifications.ShowToast?.Invoke(ToastSettings.Info(string.Format(AppMessages.NotificationUpdateComplete, Assets.ApplicationName, Constants.ApplicationVersion), null, true));
            }

            // Because matching is exact, this switch does not also trigger the plain update toast,
            // though passing both shows two toasts.
            if(argumentList.IndexOf("/notifyUpdatedWithReboot") != -1)
            {
                // we are running after update, this is for informational purposes
                Notifications.ShowToast?.Invoke(ToastSettings.Warn(string.Format(AppMessages.NotificationUpdateComplete, Assets.ApplicationName, Constants.ApplicationVersion), true, AppMessages.NotificationUpdateRequiresReboot));
            }            

            return false;
        }

        private Task DeferApplicationStartAsync(CancellationToken cToken)
        {
            // A zero delay returns an already completed task, so nothing is logged and nothing
            // waits.
            if (Constants.AppStartupDelayOnAutoStart == 0)
            {
                return Task.CompletedTask;
            }

            _logger.Info($"Deferring application start by {Constants.AppStartupDelayOnAutoStart}ms due to auto start...");
            // Cancelling the token faults this task, and the cancellation propagates out of
            // HandleAlternateAppStartAsync before any toast is shown.
            return Task.Delay(Constants.AppStartupDelayOnAutoStart, cToken);
        }
    }
}
