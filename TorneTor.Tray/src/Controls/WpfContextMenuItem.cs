/*
 * WPF menu item wrapper that builds a MenuItem from a header and a command. It maps the
 * IContextMenuItem properties onto that control. It also keeps an optional refresh callback, which
 * RefreshAsync calls so the item can update itself, for example its visibility.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorneTor.Tray.Controls;

public class WpfContextMenuItem : IContextMenuItem
{
    #region [ Fields ]
    private readonly MenuItem                                                        _menuItem;
    private readonly Func<IContextMenuItem, CancellationToken, Task> _refreshItem;
    #endregion

    #region [ Properties ]
    public bool IsEnabled
    {
        get => _menuItem.IsEnabled;
        set => _menuItem.IsEnabled = value;
    }
    public bool IsVisible
    {
        get => _menuItem.IsVisible;
        // Hiding uses Collapsed, so the item takes no space. The getter reads WPF's IsVisible,
        // which stays false while the menu is not shown, even after setting true.
        set => _menuItem.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
    public string ToolTipText
    {
        get => _menuItem.ToolTip?.ToString();
        set => _menuItem.ToolTip = value;
    }
    public virtual Control Item => _menuItem;

    #endregion

    #region [ Constructor ]
    /// <summary>
    /// Lets subclasses supply their own control through Item; _menuItem and _refreshItem stay null
    /// here.
    /// </summary>
    protected WpfContextMenuItem()
    {
            
    }
    public WpfContextMenuItem(string text, ICommand clickCommand, Func<IContextMenuItem, CancellationToken, Task> refreshItem)
    {
        _menuItem = new()
        {
            Header = text,
            Command = clickCommand,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };
        _refreshItem = refreshItem;
    }
    #endregion

    #region [ Public methods ]

    public Task RefreshAsync(CancellationToken cToken)
    {
        // With no callback, the refresh finishes at once.
        return _refreshItem?.Invoke(this, cToken) ?? Task.CompletedTask;
    }
    #endregion
}
