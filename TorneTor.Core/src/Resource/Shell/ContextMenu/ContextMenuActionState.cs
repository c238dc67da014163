namespace TorneTor.Resource.Shell.ContextMenu;

/// <summary>
/// Whether a context menu action can run on a selection. The numbers are sent to the shell.
/// </summary>
public enum ContextMenuActionState
{
    AVAILABLE = 0,
    NOT_AVAILABLE = 1,
    IN_PROGRESS = 2
}
