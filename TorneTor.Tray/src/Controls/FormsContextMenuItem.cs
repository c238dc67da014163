using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;

namespace TorneTor.Tray.Controls;

/// <summary>
/// A Windows Forms menu entry; the Forms counterpart of WpfContextMenuItem.
/// </summary>
public class FormsContextMenuItem : IContextMenuItem
{
    #region [ Fields ]
    private readonly ToolStripMenuItem                               _menuItem;
    private readonly Func<IContextMenuItem, CancellationToken, Task> _refreshItem;
    #endregion

    #region [ Properties ]
    public bool IsEnabled
    {
        get => _menuItem.Enabled;
        set => _menuItem.Enabled = value;
    }
    /// <summary>
    /// Available rather than Visible: Visible reads false while the menu itself is closed.
    /// </summary>
    public bool IsVisible
    {
        get => _menuItem.Available;
        set => _menuItem.Available = value;
    }
    public string ToolTipText
    {
        get => _menuItem.ToolTipText;
        set => _menuItem.ToolTipText = value;
    }
    public virtual ToolStripItem Item => _menuItem;

    #endregion

    #region [ Constructor ]
    /// <summary>
    /// For subclasses that supply their own Item, such as the separator.
    /// </summary>
    protected FormsContextMenuItem()
    {
    }

    public FormsContextMenuItem(string text, ICommand clickCommand, Func<IContextMenuItem, CancellationToken, Task> refreshItem)
    {
        _menuItem = new ToolStripMenuItem(text)
        {
            Command = clickCommand
        };
        _refreshItem = refreshItem;
    }
    #endregion

    #region [ Public methods ]

    public Task RefreshAsync(CancellationToken cToken)
    {
        return _refreshItem?.Invoke(this, cToken) ?? Task.CompletedTask;
    }
    #endregion
}
