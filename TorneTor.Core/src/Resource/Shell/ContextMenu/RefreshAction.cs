/*
 * Triggers a refresh of a folder-like registry entry through the refresh resource.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents;
using TorneTor.Resource.Integrity;
using TorneTor.Service.Activity;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatRefresh)]
    internal class RefreshAction : ASingleRegistryEntryContextMenuAction
    {
        private readonly IRefreshResource _refreshResource;
        private readonly IActivityService _activityService;

        public RefreshAction(IRefreshResource refreshResource, IActivityService activityService)
        {
            _refreshResource = refreshResource;
            _activityService = activityService;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Returns OK once the refresh completes; an exception from the refresh propagates out
            // of this method.
            await _refreshResource.RefreshAsync(entry, cToken);

            return ExecutionResult.OK;
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Available only for hydrated directory representations that have a backend
            // connection.
            return Task.FromResult(entry.HasBackendConnection && entry.FileType.IsDirectoryRepresentation() && entry.IsHydrated);
        }

        protected override Task<bool> TestEnabledAsync(CancellationToken cToken)
        {
            // Enabled only when no operation is running and the activity status is neither offline
            // nor logged out.
            return Task.FromResult(
                !_activityService.HasActiveOperation && 
                _activityService.ActivityStatus != ActivityStatus.OFFLINE &&
                _activityService.ActivityStatus != ActivityStatus.NOT_LOGGED_IN);
        }
    }
}
