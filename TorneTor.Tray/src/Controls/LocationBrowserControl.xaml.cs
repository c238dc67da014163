using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TorneTor.Tray.Controls;

public partial class LocationBrowserControl : UserControl
{
    /// <summary>
    /// The registered name must match the CLR property so XAML bindings to
    /// SelectedItemChangedCommand resolve; it defaults to null, so no command runs until one is
    /// bound.
    /// </summary>
    public static readonly DependencyProperty SELECTED_ITEM_CHANGED_PROPERTY = DependencyProperty.Register("SelectedItemChangedCommand", typeof(ICommand), typeof(LocationBrowserControl), new PropertyMetadata(null));

    /// <summary>
    /// The wrapper only forwards to GetValue and SetValue, because bindings set the value without
    /// calling it.
    /// </summary>
    public ICommand SelectedItemChangedCommand
    {
        get
        {
            return (ICommand)GetValue(SELECTED_ITEM_CHANGED_PROPERTY);
        }
        set
        {
            SetValue(SELECTED_ITEM_CHANGED_PROPERTY, value);
        }
    }

    public LocationBrowserControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The bound command gets the newly selected item.
    /// </summary>
    private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        SelectedItemChangedCommand?.Execute(e.NewValue);
    }

    /// <summary>
    /// Expanding an item lets it load its children. The event bubbles, so only the item that was
    /// expanded itself is passed on.
    /// </summary>
    private void OnTreeViewItemExpanded(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource == sender && sender is TreeViewItem { DataContext: LocationBrowserItemViewModel item })
        {
            item.TreeViewItemExpandedCommand.Execute(null);
        }
    }

}
