/*
 * Quits the application through the notification hook unless an activity operation is currently
 * running, using the same guard as the logout action.
 */
using TorneTor.Notification;
using TorneTor.Service.Activity;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatQuit)]
    internal class QuitAction : AContextMenuAction
    {
        private readonly IActivityService _activityService;

        public QuitAction(IActivityService activityService)
        {
            _activityService = activityService;
        }

        public override Task<bool> ExecuteAsync(CancellationToken cToken)
        {
            // Checked again at click time; the refusal toast shows the activity service's error
            // message.
            if (_activityService.HasActiveOperation)
            {
                Logger.Debug("Not performing quit action because a login operation is currently active.");
                Notifications.ShowToast?.Invoke(ToastSettings.Error(_activityService.ActiveOperationErrorMessage));
                return Task.FromResult(false);
            }

            Notifications.QuitApplication?.Invoke();
            return Task.FromResult(true);
        }

        protected override Task<bool> TestEnabledAsync(CancellationToken cToken)
        {
            // Disabled while an operation runs; the tooltip then carries the reason.
            return Task.FromResult(!_activityService.HasActiveOperation);
        }

        protected override Task<string> GetTooltipTextAsync(CancellationToken cToken)
        {
            if (_activityService.HasActiveOperation)
            { 
                return Task.FromResult(_activityService.ActiveOperationErrorMessage);
            }

            // Null means no tooltip while the item is enabled.
            return Task.FromResult<string?>(null);
        }
    }
}
