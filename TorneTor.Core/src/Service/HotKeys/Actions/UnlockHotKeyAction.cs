/*
 * Binds Ctrl+Alt+U to the shared selected-paths flow with the unlock action, so the selection is
 * unlocked only when the context menu would offer unlocking for it.
 */
using TorneTor.Resource;
using TorneTor.Resource.Shell;
using Vanara.PInvoke;

namespace TorneTor.Service.HotKeys.Actions
{
    /// <summary>
    /// Unlocks the documents selected in the Explorer window in front.
    /// </summary>
    [HotKeyAction(ActionIDs.UNLOCK, "HotKeyAction_Unlock", User32.VK.VK_U, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_ALT)]
    internal class UnlockHotKeyAction : SelectedPathsHotKeyAction
    {
        /// <summary>
        /// The action type is fixed here; the base class does all the work.
        /// </summary>
        public UnlockHotKeyAction(IFileExplorerWindowResource fileExplorerWindowResource, IContextMenuResource contextMenuResource)
            : base(fileExplorerWindowResource, contextMenuResource, ContextMenuActionType.CmatUnlock)
        {
        }
    }
}
