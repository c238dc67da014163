/*
 * Shared flow for hot keys that act on the Explorer selection: read the selected paths, ask the
 * context menu resource whether the fixed action is available for them, and perform it only if so.
 * A subclass picks the action through the constructor, and the availability check and the action
 * receive the same paths array.
 */
using System.Threading;
using System.Threading.Tasks;
using log4net;
using TorneTor.Resource;
using TorneTor.Resource.Shell;
using TorneTor.Resource.Shell.ContextMenu;

namespace TorneTor.Service.HotKeys.Actions
{
    /// <summary>
    /// Runs a context menu action on what is selected in the Explorer window in front, as the shell's
    /// context menu does: only where the action would be offered for that selection.
    /// </summary>
    internal abstract class SelectedPathsHotKeyAction : HotKeyAsyncAction
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SelectedPathsHotKeyAction));

        private readonly IFileExplorerWindowResource _fileExplorerWindowResource;
        private readonly IContextMenuResource _contextMenuResource;
        private readonly ContextMenuActionType _actionType;

        protected SelectedPathsHotKeyAction(
            IFileExplorerWindowResource fileExplorerWindowResource,
            IContextMenuResource contextMenuResource,
            ContextMenuActionType actionType)
        {
            _fileExplorerWindowResource = fileExplorerWindowResource;
            _contextMenuResource = contextMenuResource;
            _actionType = actionType;
        }

        public override async Task ExecuteAsync(CancellationToken cToken)
        {
            string[] paths = _fileExplorerWindowResource.GetSelectedPathsFromActiveExplorerWindow();

            // The state is computed for the whole selection at once, not path by path.
            ContextMenuActionState state = await _contextMenuResource.GetActionStateForPathsAsync(_actionType, paths, cToken);
            if (state != ContextMenuActionState.AVAILABLE)
            {
                // Any state other than AVAILABLE ends the call with only a log line; no message is
                // shown to the user here.
                _logger.Info($"Hot key action {_actionType} is {state} for the {paths.Length} selected path(s). Nothing to do.");
                return;
            }

            await _contextMenuResource.PerformActionAsync(_actionType, paths, cToken);
        }
    }
}
