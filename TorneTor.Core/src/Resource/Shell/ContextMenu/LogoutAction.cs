/*
 * Logs out all users through the notification hook, but refuses while an activity operation is
 * running.
 */
using TorneTor.Notification;
using TorneTor.Resource.Users;
using TorneTor.Service.Activity;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatLogout)]
    internal class LogoutAction : AContextMenuAction
    {
        private readonly IUserResource _userResource;
        private readonly IActivityService _activityService;

        public LogoutAction(IUserResource userResource, IActivityService activityService)
        {
            _userResource = userResource;
            _activityService = activityService;
        }

        public override Task<bool> ExecuteAsync(CancellationToken cToken)
        {
            // Checked again at click time, because an operation may have started after the menu
            // was built; the refusal toast shows the activity service's own error message.
            if (_activityService.HasActiveOperation)
            {
                Logger.Debug("Not performing logout action because a login operation is currently active.");
                Notifications.ShowToast?.Invoke(ToastSettings.Error(_activityService.ActiveOperationErrorMessage));
                return Task.FromResult(false);
            }

            Notifications.LogoutAllUsers?.Invoke();
            return Task.FromResult(true);
        }

        protected override async Task<bool> TestEnabledAsync(CancellationToken cToken)
        {
            // Enabled only when a user is logged in and no operation is running.
            return await _userResource.HasActiveUserAsync(cToken) && !_activityService.HasActiveOperation;
        }

        protected override Task<string> GetTooltipTextAsync(CancellationToken cToken)
        {
            // The tooltip explains why the item is disabled while an operation runs; null means no
            // tooltip.
            if (_activityService.HasActiveOperation)
            {
                return Task.FromResult(_activityService.ActiveOperationErrorMessage);
            }

            return Task.FromResult<string?>(null);
        }
    }
}
