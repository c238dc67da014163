/*
 * Binds Ctrl+Alt+L to the shared selected-paths flow with the lock action, so the selection is
 * locked only when the context menu would offer locking for it.
 */
using TorneTor.Resource;
using TorneTor.Resource.Shell;
using Vanara.PInvoke;

namespace TorneTor.Service.HotKeys.Actions
{
    /// <summary>
    /// Locks the documents selected in the Explorer window in front.
    /// </summary>
    [HotKeyAction(ActionIDs.LOCK, "HotKeyAction_Lock", User32.VK.VK_L, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_ALT)]
    internal class LockHotKeyAction : SelectedPathsHotKeyAction
    {
        /// <summary>
        /// The action type is fixed here; the base class does all the work.
        /// </summary>
        public LockHotKeyAction(IFileExplorerWindowResource fileExplorerWindowResource, IContextMenuResource contextMenuResource)
            : base(fileExplorerWindowResource, contextMenuResource, ContextMenuActionType.CmatLock)
        {
        }
    }
}
