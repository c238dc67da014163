using System.Threading;
using System.Threading.Tasks;
using TorneTor.Resource;
using TorneTor.Resource.Shell;
using Vanara.PInvoke;

namespace TorneTor.Service.HotKeys.Actions
{
    /// <summary>
    /// Opens the search window, within the folder of the Explorer window in front (or the folder
    /// selected there) when that is a folder of the sync folder; otherwise unscoped.
    /// </summary>
    [HotKeyAction(ActionIDs.OPEN_SEARCH, "HotKeyAction_OpenSearch", User32.VK.VK_S, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_ALT)]
    internal class OpenSearchHotKeyAction : HotKeyAsyncAction
    {
        private readonly IFileExplorerWindowResource _fileExplorerWindowResource;
        private readonly IContextMenuResource _contextMenuResource;

        public OpenSearchHotKeyAction(IFileExplorerWindowResource fileExplorerWindowResource, IContextMenuResource contextMenuResource)
        {
            _fileExplorerWindowResource = fileExplorerWindowResource;
            _contextMenuResource = contextMenuResource;
        }

        public override Task ExecuteAsync(CancellationToken cToken)
        {
            string folderPath = _fileExplorerWindowResource.GetFolderPathFromActiveExplorerWindow();

            // A path that is no registry entry is dropped, and the search opens unscoped.
            return _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatSearch,
                folderPath == null ? [] : [folderPath], cToken);
        }
    }
}
