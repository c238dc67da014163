/*
 * Handles clicks on toasts that carry a settings URI. It reads the msSetting argument and opens it
 * with the shell, logging and ignoring any failure.
 */
using TorneTor.Utils;
using Microsoft.Toolkit.Uwp.Notifications;
using log4net;

namespace TorneTor.Notification
{
    public class WinSettingToastEndpoint : IToastEndpoint
    {
        public ClientToastType Type => ClientToastType.WIN_SETTING;
        
        private readonly ILog _logger = LogManager.GetLogger(typeof(WinSettingToastEndpoint));

        /// <summary>
        /// This is public so that code building toasts can put the URI under the same key this
        /// handler reads.
        /// </summary>
        public const string WINSETTING_PARAM_NAME = "msSetting";

        private readonly IProcessUtils _processUtils;

        public WinSettingToastEndpoint(IProcessUtils processUtils)
        {
            _processUtils = processUtils;
        }

        public Task HandleNotificationAsync(ToastArguments arguments, CancellationToken cToken)
        {
            if (!arguments.TryGetValue(WINSETTING_PARAM_NAME, out string msSettingUri))
            {
                _logger.Debug($"No {WINSETTING_PARAM_NAME} argument found.");
                return Task.CompletedTask;
            }

            try
            {
                // The URI goes to the shell as it stands. Any exception is caught, so the
                // activation does not fail here.
                _processUtils.OpenWithShell(msSettingUri);
            }
            catch(Exception e)
            {
                _logger.Warn($"Failed to open provided ms-setting URI '{msSettingUri}'", e);
            }

            return Task.CompletedTask;
        }
    }
}
