/*
 * Code-behind for the collection folder browser window: builds its XAML content, then binds it to
 * the injected view model.
 */
using System.Windows.Controls;

namespace TorneTor.Tray.Windows.Dialog;

public partial class CollectionFolderBrowserWindow : View, ICollectionFolderBrowserWindow
{
    /// <summary>
    /// The window manager is passed to the base View, and the view model becomes the binding source
    /// for the window's XAML.
    /// </summary>
    public CollectionFolderBrowserWindow(ICollectionFolderBrowserViewModel viewModel, IWindowManager windowManager) : base(windowManager)
    {
        this.InitializeComponent();

        // Set after InitializeComponent, so the bindings declared in XAML resolve against this
        // view model.
        this.DataContext = viewModel;
    }
}
