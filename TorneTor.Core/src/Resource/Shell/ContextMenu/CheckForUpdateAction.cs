/*
 * Context-menu action that starts an interactive update check in the background. It is hidden when
 * the DISABLE_UPDATES setting is set in the registry, and disabled while a check is already
 * running.
 */
using TorneTor.Notification;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Update;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatCheckForUpdate)]
    public class CheckForUpdateAction : AContextMenuAction
    {
        private readonly IUpdateResource _updateResource;
        private readonly ISettingsResource _settingsResource;

        public CheckForUpdateAction(IUpdateResource updateResource, ISettingsResource settingsResource)
        {
            _updateResource = updateResource;
            _settingsResource = settingsResource;
        }

        public override Task<bool> ExecuteAsync(CancellationToken cToken)
        {
            // The check is not awaited, so the action reports success at once, whatever the
            // check's outcome.
            _updateResource.CheckForUpdatesInteractivelyInBackground(cToken);
            return Task.FromResult<bool>(true);
        }

        protected override Task<bool> TestAvailableGeneralAsync(CancellationToken cToken)
        {
            var disableUpdates = _settingsResource.IsSetInRegistry(SettingKeys.DISABLE_UPDATES);
            return Task.FromResult<bool>(!disableUpdates);
        }

        protected override Task<bool> TestEnabledAsync(CancellationToken cToken)
        {
            // Disabling the entry during a running check keeps a second check from being started
            // from the menu.
            return Task.FromResult<bool>(!_updateResource.IsCheckingForUpdates);
        }
    }
}
