/*
 * A menu entry that does not depend on any UI framework. An entry is created only by the MenuItem
 * or Separator factory. When the menu is built, ToFormsItem or ToWPFItem turns it into the
 * matching concrete item.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TorneTor.Tray.Controls;

/// <summary>
/// One entry collected by the ContextMenuBuilder, turned into a Forms or a WPF menu item when the
/// menu is built.
/// </summary>
public class ContextMenuBuilderItem
{
    #region [ Properties ]
    public string Header { get; }
    public ICommand Command { get; }
    public Func<IContextMenuItem, CancellationToken, Task> RefreshItem { get; }
    /// <summary>
    /// When true, Header, Command and RefreshItem are all null, as set by Separator().
    /// </summary>
    public bool IsSeparator { get; }
    #endregion

    #region [ Constructor ]
    private ContextMenuBuilderItem(string header, ICommand command, Func<IContextMenuItem, CancellationToken, Task> refreshItem, bool isSeparator)
    {
        Header = header;
        Command = command;
        RefreshItem = refreshItem;
        IsSeparator = isSeparator;
    }

    public static ContextMenuBuilderItem MenuItem(string header, ICommand command, Func<IContextMenuItem, CancellationToken, Task> refreshItem)
        => new(header, command, refreshItem, false);

    public static ContextMenuBuilderItem Separator() => new(null, null, null, true);
    #endregion

    #region [ Public methods ]
    /// <summary>
    /// IsSeparator alone decides the item type; a separator ignores the other properties.
    /// </summary>
    public IContextMenuItem ToFormsItem()
    {
        return IsSeparator ? new FormsContextMenuSeparator() : new FormsContextMenuItem(Header, Command, RefreshItem);
    }

    public IContextMenuItem ToWPFItem()
    {
        return IsSeparator ? new WpfContextMenuSeparator() : new WpfContextMenuItem(Header, Command, RefreshItem);
    }
    #endregion
}
