/*
 * Supplies a WPF Separator through the Item override instead of a MenuItem.
 */
using System.Windows.Controls;

namespace TorneTor.Tray.Controls;

public class WpfContextMenuSeparator : WpfContextMenuItem
{
    #region [ Fields ]

    private readonly Separator _separator = new();
    public override  Control Item => _separator;
    #endregion
}
