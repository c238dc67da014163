/*
 * Holds a fixed catalogue of widely used Windows keyboard shortcuts, each paired with a localized
 * description and a warning level, and answers two lookups against it: every entry of one level,
 * or the single entry for an exact key and modifier pair. The catalogue is built once per instance
 * by a field initializer and is never changed afterwards, so the two lookups can be called in any
 * order and always see the same data. Both lookups are linear scans over the list and hand back
 * copies rather than references into it: a fresh array, or a copy of the record struct.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTor.Localization.Features.UI.KeyConfiguration;
using Vanara.PInvoke;

namespace TorneTor.Service.HotKeys
{
    /// <summary>
    /// Besides the catalogue the class keeps no state, and every instance builds its own identical
    /// copy of the list, so it does not matter which instance a caller is given.
    /// </summary>
    public class CommonKeyBindsResource : ICommonKeyBindsResource
    {
        /// <summary>
        /// List order matters only to GetCommonKeyBind, which returns the first entry whose binding
        /// matches, so adding a second entry with an existing binding would leave the later one
        /// unreachable by that lookup. The comment headings group entries loosely, but levels are
        /// mixed across groups: CRITICAL entries sit both at the top and near the end. Descriptions
        /// are not unique either; Ctrl+Shift+R and Ctrl+F5 both carry the HardRefresh text.
        /// Combined modifiers are built with a bitwise OR, so Alt+Tab and Alt+Shift+Tab are
        /// separate entries with different modifier values.
        /// </summary>
        private readonly List<CommonKeyBind> _allCommonKeybinds = [
            // Closing the active application
            new CommonKeyBind(
                new KeyBind(User32.VK.VK_F4, User32.HotKeyModifiers.MOD_ALT),
                KeyConfigurationMessages.CommonKeyBind_CloseApplication,
                KeyBindWarningLevel.CRITICAL),
            // Standard application shortcuts (Office convention)
            new CommonKeyBind(new KeyBind(User32.VK.VK_C, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Copy,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_V, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Paste,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_X, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Cut,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_Z, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Undo,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_Y, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Redo,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_A, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_SelectAll,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_S, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Save,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_O, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Open,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_N, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_New,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_P, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Print,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_F, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Find,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_TAB, User32.HotKeyModifiers.MOD_ALT),
                              KeyConfigurationMessages.CommonKeyBind_SwitchBetweenApplications,
                              KeyBindWarningLevel.HIGH),
            new CommonKeyBind(new KeyBind(User32.VK.VK_TAB, User32.HotKeyModifiers.MOD_ALT | User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_SwitchBetweenApplicationsReverse,
                              KeyBindWarningLevel.HIGH),
            // Medium shortcuts (text/navigation)
            new CommonKeyBind(new KeyBind(User32.VK.VK_H, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_FindAndReplace,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_W, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_CloseCurrentTabWindow,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_T, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_NewTab,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_T, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_ReopenClosedTab,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_B, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Bold,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_I, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Italic,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_U, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_Underline,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_HOME, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_GoToBeginning,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_END, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_GoToEnd,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_LEFT, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_MoveByWordLeft,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_RIGHT, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_MoveByWordRight,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_LEFT, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_SelectWordLeft,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_RIGHT, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_SelectWordRight,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_UP, User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_SelectLineUp,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_DOWN, User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_SelectLineDown,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_LEFT, User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_SelectCharacterLeft,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_RIGHT, User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_SelectCharacterRight,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_TAB, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_SwitchBetweenTabs,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_TAB, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_SwitchBetweenTabsReverse,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_R, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_RefreshReload,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_R, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_HardRefresh,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_F5, User32.HotKeyModifiers.MOD_CONTROL),
                              KeyConfigurationMessages.CommonKeyBind_HardRefresh,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_SPACE, User32.HotKeyModifiers.MOD_ALT),
                              KeyConfigurationMessages.CommonKeyBind_WindowSystemMenu,
                              KeyBindWarningLevel.MEDIUM),
            new CommonKeyBind(new KeyBind(User32.VK.VK_RETURN, User32.HotKeyModifiers.MOD_ALT),
                              KeyConfigurationMessages.CommonKeyBind_PropertiesFullScreen,
                              KeyBindWarningLevel.MEDIUM),
            // Dangerous OS/system shortcuts
            new CommonKeyBind(new KeyBind(User32.VK.VK_ESCAPE, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_TaskManager,
                              KeyBindWarningLevel.CRITICAL),
            // Destructive actions
            new CommonKeyBind(new KeyBind(User32.VK.VK_DELETE, User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_PermanentDelete,
                              KeyBindWarningLevel.CRITICAL),
            // Loosely used
            new CommonKeyBind(new KeyBind(User32.VK.VK_N, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_SHIFT),
                              KeyConfigurationMessages.CommonKeyBind_NewFolder,
                              KeyBindWarningLevel.MEDIUM),
        ];

        /// <summary>
        /// Get the <see cref="CommonKeyBind"/> by level.
        /// Can be used to check for keybinds on a per-need basis
        /// when allowing the user to change key binds.
        /// </summary>
        /// <param name="warningLevel">The <see cref="CommonKeyBind"/> level to get.</param>
        /// <returns>All <see cref="CommonKeyBind"/> of the given level.</returns>
        public CommonKeyBind[] GetKeyBindsByLevel(KeyBindWarningLevel warningLevel)
        {
            // Filters with a plain equality test on the level and keeps list order. For example,
            // asking for CRITICAL yields three entries in this order: Alt+F4, Ctrl+Shift+Escape,
            // Shift+Delete. A level with no entries yields an empty array, not null. Each call
            // builds a new array, so a caller can change the result without touching the
            // catalogue.
            return _allCommonKeybinds.Where(ckb => ckb.WarningLevel == warningLevel).ToArray();
        }

        /// <summary>
        /// Get the <see cref="CommonKeyBind"/> by it's specific <see cref="KeyBind"/>.
        /// Checks both the key and the modifier.
        /// </summary>
        /// <param name="keyBind">The <see cref="KeyBind"/> to check for.</param>
        /// <returns>The matching <see cref="CommonKeyBind"/>.</returns>
        public CommonKeyBind GetCommonKeyBind(KeyBind keyBind)
        {
            // FirstOrDefault on a struct list never returns null; when nothing matches it returns
            // default(CommonKeyBind), whose KeyBinding.Key is the default key, so IsValid on the
            // result is false and callers should test that instead of checking for null. For
            // example, Ctrl+C returns the Copy entry at HIGH level, while Alt+Shift+F4 finds
            // nothing, because only Alt+F4 is listed and the modifiers must match exactly.
            return _allCommonKeybinds.FirstOrDefault(ckb => ckb.KeyBinding == keyBind);
        }
    }
}
