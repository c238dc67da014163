/*
 * Supplies a ToolStripSeparator through the Item override, so Forms menus show a divider.
 */
using System.Windows.Forms;

namespace TorneTor.Tray.Controls;

public class FormsContextMenuSeparator : FormsContextMenuItem
{
    #region [ Fields ]

    private readonly ToolStripSeparator _separator = new();
    public override ToolStripItem Item => _separator;
    #endregion
}
