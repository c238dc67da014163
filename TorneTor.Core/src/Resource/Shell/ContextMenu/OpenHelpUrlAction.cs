/*
 * Opens the documentation URL from the assets resource when that resource provides help. The same
 * HasHelp flag hides the menu item, disables it, and makes execution return false without opening
 * anything.
 */
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Resource.Settings;
using TorneTor.Utils;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatOpenHelpUrl)]
    internal class OpenHelpUrlAction : AContextMenuAction
    {
        private readonly IAssetsResource _assetsResource;
        private readonly IProcessUtils _processUtils;

        public OpenHelpUrlAction(IAssetsResource assetsResource, IProcessUtils processUtils)
        {
            _assetsResource = assetsResource;
            _processUtils = processUtils;
        }

        public override Task<bool> ExecuteAsync(CancellationToken cToken)
        {
            // Execution returns false when no help exists, matching the availability and enabled
            // checks.
            if (!_assetsResource.HasHelp)
            {
                return Task.FromResult(false);
            }

            try
            {
                _processUtils.OpenUrl(_assetsResource.DocumentationUrl);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to open help URL: {_assetsResource.DocumentationUrl}", ex);
                Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.ErrorOpenHelpURL));
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        protected override Task<bool> TestAvailableGeneralAsync(CancellationToken cToken)
        {
            return Task.FromResult(_assetsResource.HasHelp);
        }

        protected override Task<bool> TestEnabledAsync(CancellationToken cToken)
        {
            return Task.FromResult(_assetsResource.HasHelp);
        }
    }
}
