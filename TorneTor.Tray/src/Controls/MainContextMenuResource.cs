/*
 * Builds the tray icon's menu for either Windows Forms or WPF from one item list declared in
 * CreateBuilder. Every item is tied to one ContextMenuActionType. A click forwards that action to
 * the injected context-menu resource, and a refresh asks the same resource about it, so the menu
 * keeps no state of its own beyond that resource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Resource;

namespace TorneTor.Tray.Controls;

/// <summary>
/// The tray icon's menu: the engine's context-menu actions that take no entry. Each entry asks
/// the engine on every opening whether it is shown, enabled and which tooltip it carries.
/// </summary>
public class MainContextMenuResource : IMainContextMenuResource
{
    #region [ Fields ]

    private readonly IContextMenuResource _contextMenuResource;

    #endregion

    #region [ Constructor ]

    public MainContextMenuResource(IContextMenuResource contextMenuResource)
    {
        _contextMenuResource = contextMenuResource;
    }

    #endregion

    #region [ Public Methods ]

    /// <summary>
    /// Each call runs CreateBuilder anew, so the menu is rebuilt from the item list every time it
    /// is requested.
    /// </summary>
    public IFormsContextMenuViewModel BuildForForms() => CreateBuilder().BuildForForms();

    public IWpfContextMenuViewModel BuildForWPF() => CreateBuilder().BuildForWPF();

    #endregion

    private IContextMenuBuilder CreateBuilder()
    {
        // Items appear in this order; the separator sets logout and quit apart from the other four
        // actions.
        return ContextMenuBuilder.Create()
                                 .AddMenuItem(TorneTor.Localization.Extensions.Settings, PerformAction(ContextMenuActionType.CmatOpenSettings), RefreshItem(ContextMenuActionType.CmatOpenSettings))
                                 .AddMenuItem(Messages.About, PerformAction(ContextMenuActionType.CmatShowAboutWindow), RefreshItem(ContextMenuActionType.CmatShowAboutWindow))
                                 .AddMenuItem(Messages.CheckForUpdates, PerformAction(ContextMenuActionType.CmatCheckForUpdate), RefreshItem(ContextMenuActionType.CmatCheckForUpdate))
                                 .AddMenuItem(Messages.Help, PerformAction(ContextMenuActionType.CmatOpenHelpUrl), RefreshItem(ContextMenuActionType.CmatOpenHelpUrl))
                                 .AddSeparator()
                                 .AddMenuItem(Messages.Logout, PerformAction(ContextMenuActionType.CmatLogout), RefreshItem(ContextMenuActionType.CmatLogout))
                                 .AddMenuItem(Messages.QuitApp, PerformAction(ContextMenuActionType.CmatQuit), RefreshItem(ContextMenuActionType.CmatQuit))
                                 .RefreshOnOpen();
    }

    private Func<CancellationToken, Task> PerformAction(ContextMenuActionType actionType)
    {
        // The lambda captures the action type, so one helper serves all six items, and the token
        // given at click time goes straight to the engine.
        return cToken => _contextMenuResource.PerformActionAsync(actionType, cToken);
    }

    /// <summary>
    /// An unavailable action is hidden; an available one may still be disabled, with the reason
    /// as its tooltip.
    /// </summary>
    private Func<IContextMenuItem, CancellationToken, Task> RefreshItem(ContextMenuActionType actionType)
    {
        return async (menuItem, cToken) =>
        {
            // The three queries are awaited one after another. If one throws, the properties after
            // it keep their previous values.
            menuItem.IsVisible = await _contextMenuResource.IsActionAvailableAsync(actionType, cToken);
            menuItem.IsEnabled = await _contextMenuResource.IsActionEnabledAsync(actionType, cToken);
            menuItem.ToolTipText = await _contextMenuResource.GetActionTooltipTextAsync(actionType, cToken);
        };
    }
}
