/*
 * WinForms version of the context menu view model. LoadItems turns each builder item into a Forms
 * item. On first access, Menu builds a ContextMenuStrip from those items and caches it. The other
 * properties forward to that strip, so reading any of them also builds it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TorneTor.Tray.Controls;

public class FormsContextMenuViewModel : ContextMenuViewModel, IFormsContextMenuViewModel
{
    #region [ Fields ]

    private ContextMenuStrip _menu;

    #endregion

    #region [ Properties ]

    /// <summary>
    /// The strip is built only once, so items loaded later do not appear in it. The cast needs
    /// every loaded item to be a FormsContextMenuItem.
    /// </summary>
    public ContextMenuStrip Menu
    {
        get
        {
            if (_menu != null)
            {
                return _menu;
            }
            _menu = new ContextMenuStrip();

            foreach (var menuItm in _menuItems)
            {
                _menu.Items.Add(((FormsContextMenuItem) menuItm).Item);
            }
            _menu.Opening += ContextMenuOpening;
            return _menu;
        }
    }

    /// <summary>
    /// Items come only from the builder, so replacing the source is rejected.
    /// </summary>
    public override IEnumerable ItemsSource
    {
        get => Menu.Items;
        set => throw new NotSupportedException();
    }

    public override bool IsOpen
    {
        get => Menu.Visible;
        set
        {
            // Calls Hide or Show only when the requested state differs from the current
            // visibility, so repeated assignments do nothing.
            if (Menu.Visible && !value)
            {
                Menu.Hide();
            }
            else if (Menu.Visible is false && value)
            {
                Menu.Show();
            }
        }
    }

    public override object DataContext
    {
        get => Menu.DataContext;
        set => Menu.DataContext = value;
    }

    #endregion

    #region [ Constructor ]

    public FormsContextMenuViewModel(IEnumerable<ContextMenuBuilderItem> contextMenuItems) : base(contextMenuItems)
    {
    }

    protected override void LoadItems(IEnumerable<ContextMenuBuilderItem> contextMenuItems)
    {
        _menuItems = contextMenuItems
                     .Select(o => o.ToFormsItem())
                     .ToArray();
    }

    #endregion
}
