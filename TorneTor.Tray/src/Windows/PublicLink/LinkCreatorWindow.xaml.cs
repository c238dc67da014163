/*
 * Window for the public link; the container supplies its view model as the binding source and the
 * window manager for the base view.
 */
using Ninject;

namespace TorneTor.Tray.Windows.PublicLink;

/// <summary>
/// Interaction logic for LinkCreatorWindow.xaml
/// </summary>
public partial class LinkCreatorWindow : View, ILinkCreatorWindow
{
    [Inject]
    public LinkCreatorWindow(ILinkCreatorWindowViewModel viewModel, IWindowManager windowManager) : base(windowManager)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
