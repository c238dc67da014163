/*
 * A fluent builder for tray context menus. Each Add call appends to one of two lists and returns
 * the same builder, so calls chain. The entries list keeps the menu order, and the other list
 * holds callbacks for when the menu opens. BuildForForms and BuildForWPF hand the entry list to a
 * Forms or WPF view model, then subscribe every collected callback to that view model's opening
 * event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace TorneTor.Tray.Controls;

/// <summary>
/// Collects menu entries and the actions run when the menu opens, then builds the menu for
/// Windows Forms or WPF.
/// </summary>
public class ContextMenuBuilder : IContextMenuBuilder
{
    #region [ Fields ]
    /// <summary>
    /// The order of additions is the order of the entries in the built menu, separators included.
    /// </summary>
    private readonly List<ContextMenuBuilderItem>                               _items         = new();
    private readonly List<Func<IContextMenuViewModel, CancellationToken, Task>> _onOpenActions = new();
    #endregion

    #region [ Constructor ]
    /// <summary>
    /// Private, so a builder is only obtained through Create and used through IContextMenuBuilder.
    /// </summary>
    private ContextMenuBuilder()
    {
    }

    public static IContextMenuBuilder Create() => new ContextMenuBuilder();
    #endregion

    #region [ Public Methods ]
    public IContextMenuBuilder AddMenuItem(string header, Func<CancellationToken, Task> onMenuItemClick)
        => AddMenuItem(header, onMenuItemClick, null);

    public IContextMenuBuilder AddMenuItem(string header, ICommand menuItemClickCommand)
        => AddMenuItem(header, menuItemClickCommand, null);

    /// <summary>
    /// The click delegate is wrapped in an AsyncRelayCommand, so both delegate overloads end in the
    /// ICommand overload below.
    /// </summary>
    public IContextMenuBuilder AddMenuItem(string header,
                                           Func<CancellationToken, Task> onMenuItemClick,
                                           Func<IContextMenuItem, CancellationToken, Task> onRefreshItem)
        => AddMenuItem(header, new AsyncRelayCommand(onMenuItemClick), onRefreshItem);

    public IContextMenuBuilder AddMenuItem(string header,
                                           ICommand menuItemClickCommand,
                                           Func<IContextMenuItem, CancellationToken, Task> onRefreshItem)
    {
        // A null onRefreshItem is stored as is; the entry then has no refresh callback.
        _items.Add(ContextMenuBuilderItem.MenuItem(header, menuItemClickCommand, onRefreshItem));
        return this;
    }

    public IContextMenuBuilder AddSeparator()
    {
        _items.Add(ContextMenuBuilderItem.Separator());
        return this;
    }

    public IContextMenuBuilder AddOnOpenAction(Func<IContextMenuViewModel, CancellationToken, Task> onOpenAction)
    {
        _onOpenActions.Add(onOpenAction);
        return this;
    }

    /// <summary>
    /// Every item runs its refresh callback each time the menu opens.
    /// </summary>
    public IContextMenuBuilder RefreshOnOpen()
        => AddOnOpenAction((menu, cToken) => menu.RefreshAsync(cToken));

    public IFormsContextMenuViewModel BuildForForms() => WithOnOpenActions(new FormsContextMenuViewModel(_items));

    public IWpfContextMenuViewModel BuildForWPF() => WithOnOpenActions(new WpfContextMenuViewModel(_items));
    #endregion

    /// <summary>
    /// Uses +=, so building twice from one builder subscribes the same callbacks to each menu
    /// separately.
    /// </summary>
    private T WithOnOpenActions<T>(T menu) where T : ContextMenuViewModel
    {
        foreach (var onOpenAction in _onOpenActions)
        {
            // Handlers are attached in the order AddOnOpenAction was called, with RefreshOnOpen
            // counted as one of them.
            menu.OnContextMenuOpening += onOpenAction;
        }
        return menu;
    }
}
