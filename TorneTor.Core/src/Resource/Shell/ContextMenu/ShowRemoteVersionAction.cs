/*
 * Lets the user view the backend's latest version of a document in conflict by downloading and
 * opening it through the conflict previewer.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents.Conflict;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatConflictShowRemote)]
    internal class ShowRemoteVersionAction : ASingleRegistryEntryContextMenuAction
    {
        private readonly IRemoteConflictPreviewer _remotePreviewer;

        public ShowRemoteVersionAction(IRemoteConflictPreviewer remotePreviewer)
        {
            _remotePreviewer = remotePreviewer;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Availability checks only the conflict flag, so this step rejects conflicted entries
            // that are not documents.
            if (!entry.FileType.IsDocument())
            {
                return ExecutionResult.FAILED;
            }

            bool success = await _remotePreviewer.DownloadAndOpenLatestRemoteVersionAsync(entry, cToken);
            return success ? ExecutionResult.OK : ExecutionResult.FAILED;
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // A null entry counts as not in conflict.
            return Task.FromResult(entry?.IsConflict ?? false);
        }
    }
}
