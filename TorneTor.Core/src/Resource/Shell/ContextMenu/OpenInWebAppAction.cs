/*
 * Opens a single entry in the web application and maps the web app resource's boolean result to OK
 * or FAILED.
 */
using TorneTor.Utils.Entry;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatWebapp)]
    internal class OpenInWebAppAction : ASingleEntryContextMenuAction
    {
        private readonly IWebAppResource _webAppResource;

        public OpenInWebAppAction(IWebAppResource webAppResource)
        {
            _webAppResource = webAppResource;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(IEntryWrapper entry, CancellationToken cToken)
        {
            return await _webAppResource.OpenInWebAppAsync(entry, cToken) ? ExecutionResult.OK : ExecutionResult.FAILED;
        }

        protected override Task<bool> TestAvailableForPayloadAsync(IEntryWrapper entry, CancellationToken cToken)
        {
            // Only entries known to the backend, which means entries with a backend id, can be
            // shown in the web app; null entries are excluded.
            return Task.FromResult(entry != null && entry.BackendId != null);
        }
    }
}
