/*
 * Enumerates three context menu action kinds: action, multi and single.
 */
namespace TorneTor.Resource.Shell.ContextMenu;

public enum MenuActionType
{
    ACTION,
    MULTI,
    SINGLE
}
