/*
 * Opens the search window, optionally scoped to the loaded registry entry. The action is available
 * when no entry is loaded or the entry represents a directory. It also needs an active user and no
 * running operation. While an operation runs, the enabled test fails and the tooltip shows that
 * operation's error message.
 */
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Revert;
using TorneTor.Resource.Users;
using TorneTor.Service.Activity;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Opens the search window.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatSearch)]
    class ShowSearchWindowAction : ASingleRegistryEntryContextMenuAction {
        private readonly IUserResource _userResource;
        private readonly IActivityService _activityService;

        public ShowSearchWindowAction(IUserResource userResource, IActivityService activityService) {
            _userResource = userResource;
            _activityService = activityService;
        }

        protected override Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken) {
            // The entry may be null, since the availability test accepts null; the second argument
            // is always null.
            Notifications.ShowSearchWindow?.Invoke(entry, null);
            return Task.FromResult(ExecutionResult.OK);
        }

        protected override async Task<bool> TestAvailableGeneralAsync(CancellationToken cToken) {
            return await _userResource.HasActiveUserAsync(cToken)
                && !_activityService.HasActiveOperation;
        }

        protected override Task<bool> TestEnabledAsync(CancellationToken cToken) {
            return Task.FromResult(!_activityService.HasActiveOperation);
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken) {
            return Task.FromResult(entry == null || entry.FileType.IsDirectoryRepresentation());
        }

        protected override Task<string> GetTooltipTextAsync(CancellationToken cToken) {
            // Null while no operation is active, so no tooltip text is given in that case.
            return Task.FromResult(!_activityService.HasActiveOperation ? null : _activityService.ActiveOperationErrorMessage);
        }
    }
}
