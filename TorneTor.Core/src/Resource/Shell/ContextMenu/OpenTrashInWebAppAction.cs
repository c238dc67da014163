/*
 * Opens the trash view for the entry's user in the web application, passing only the entry's user
 * id.
 */
using TorneTor.Utils.Entry;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatWebappTrash)]
    internal class OpenTrashInWebAppAction : ASingleEntryContextMenuAction
    {
        private readonly IWebAppResource _webAppResource;
        public OpenTrashInWebAppAction(IWebAppResource webAppResource)
        {
            _webAppResource = webAppResource;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(IEntryWrapper entry, CancellationToken cToken)
        {
            // A null entry short-circuits to FAILED without calling the web app resource.
            return entry != null && await _webAppResource.OpenTrashInWebAppAsync(entry.UserId, cToken) ? ExecutionResult.OK : ExecutionResult.FAILED;
        }
    }
}
