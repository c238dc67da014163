/*
 * WPF version of the context menu view model. LoadItems turns each builder item into a WPF item.
 * On first access, Menu creates a ContextMenu, adds each item's control and caches the menu.
 * DataContext and IsOpen forward directly to the menu.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace TorneTor.Tray.Controls;

public class WpfContextMenuViewModel : ContextMenuViewModel, IWpfContextMenuViewModel
{
    #region [ Fields ]

    private ContextMenu _menu;

    #endregion

    #region [ Properties ]

    public ContextMenu Menu
    {
        get
        {
            if (_menu != null)
            {
                return _menu;
            }
            _menu = new ContextMenu();
            
            foreach (var menuItm in _menuItems)
            {
                _menu.Items.Add(((WpfContextMenuItem)menuItm).Item);
            }
            // Hooks Opened, so subscribers run after the menu has appeared, not before.
            _menu.Opened += ContextMenuOpening;
            return _menu;
        }
    }
    public override object DataContext
    {
        get => Menu.DataContext;
        set => Menu.DataContext = value;
    }

    public override bool IsOpen
    {
        get => Menu.IsOpen;
        set => Menu.IsOpen = value;
    }

    public override IEnumerable ItemsSource
    {
        get => Menu.ItemsSource;
        set
        {
            // WPF throws if ItemsSource is set while Items still holds entries. The first
            // assignment therefore clears the controls added at construction, and later
            // assignments just replace the source.
            if (Menu.ItemsSource == null)
            {
                Menu.Items.Clear();
            }
            Menu.ItemsSource = value;
        }
    }

    #endregion

    #region [ Constructor ]
    public WpfContextMenuViewModel(IEnumerable<ContextMenuBuilderItem> contextMenuItems) : base(contextMenuItems)
    {
    }

    protected override void LoadItems(IEnumerable<ContextMenuBuilderItem> contextMenuItems)
    {
        _menuItems = contextMenuItems
                     .Select(o => o.ToWPFItem())
                     .ToArray();
    }
    #endregion
}
