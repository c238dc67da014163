/*
 * Base class for tray context menus that gets items once from the constructor through the abstract
 * LoadItems and keeps them in _menuItems. Subclasses build the real menu, wire its opening event
 * to ContextMenuOpening, and expose it through the abstract properties. When the menu opens, the
 * OnContextMenuOpening subscribers run, and RefreshAsync lets each item update itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Tray.Controls;

public abstract class ContextMenuViewModel : IContextMenuViewModel
{
    #region [ Fields ]

    protected IEnumerable<IContextMenuItem> _menuItems;
    private readonly  ILog                  _logger = LogManager.GetLogger(typeof(ContextMenuViewModel));
    #endregion

    #region [ Properties ]
    public abstract IEnumerable ItemsSource { get; set;}
    public abstract bool IsOpen { get; set; }
    public abstract object DataContext { get; set; }

    #endregion

    #region [ Constructor ] 
    /// <summary>
    /// LoadItems runs here, before any derived constructor body, so overrides must not depend on
    /// state set in derived constructors.
    /// </summary>
    protected ContextMenuViewModel(IEnumerable<ContextMenuBuilderItem> contextMenuItems)
    {
        LoadItems(contextMenuItems);    
    }

    #endregion

    #region [ Event Handlers ]
    public event Func<IContextMenuViewModel, CancellationToken, Task> OnContextMenuOpening;

    /// <summary>
    /// Subscribers are awaited through InvokeAllAsync with no cancellation. The catch keeps
    /// failures inside this async void handler and logs them as warnings.
    /// </summary>
    protected async void ContextMenuOpening(object sender, EventArgs args)
    {
        try
        {
            await (OnContextMenuOpening?.InvokeAllAsync(this, CancellationToken.None) ?? Task.CompletedTask);
        }
        catch (Exception ex)
        {
            _logger.Warn("Error opening context menu", ex);
        }
    }

    #endregion

    protected abstract void LoadItems(IEnumerable<ContextMenuBuilderItem> contextMenuItems);

    #region [ Public Methods ]
    /// <summary>
    /// Refreshes items one at a time, in load order, and waits for each before starting the next.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cToken)
    {
        foreach (var itm in _menuItems)
        {
            await itm.RefreshAsync(cToken);
        }
    }
    #endregion
}
