using TorneTor.Resource;
using TorneTor.Resource.Shell;
using Vanara.PInvoke;

namespace TorneTor.Service.HotKeys.Actions
{
    /// <summary>
    /// Locks the document selected in the Explorer window in front and opens it.
    /// </summary>
    [HotKeyAction(ActionIDs.LOCK_AND_OPEN, "HotKeyAction_LockAndOpen", User32.VK.VK_O, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_ALT)]
    internal class LockAndOpenHotKeyAction : SelectedPathsHotKeyAction
    {
        public LockAndOpenHotKeyAction(IFileExplorerWindowResource fileExplorerWindowResource, IContextMenuResource contextMenuResource)
            : base(fileExplorerWindowResource, contextMenuResource, ContextMenuActionType.CmatLockAndOpen)
        {
        }
    }
}
