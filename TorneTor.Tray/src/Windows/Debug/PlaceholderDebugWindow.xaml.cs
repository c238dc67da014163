/*
 * Code-behind of the placeholder debug window: Ninject builds it with its view model, which
 * becomes the DataContext for the XAML bindings.
 */
using Ninject;

namespace TorneTor.Tray.Windows.Debug;

/// <summary>
/// Interaction logic for PlaceholderDebugWindow.xaml
/// </summary>
public partial class PlaceholderDebugWindow : View, IPlaceholderDebugWindow
{
    [Inject]
    public PlaceholderDebugWindow(IPlaceholderDebugWindowViewModel viewModel, IWindowManager windowManager) : base(windowManager)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
