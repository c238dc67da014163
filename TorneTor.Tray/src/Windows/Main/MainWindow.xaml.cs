/*
 * Code-behind of the main window: the injected view model becomes the DataContext its XAML binds
 * to.
 */
using Ninject;

namespace TorneTor.Tray.Windows.Main;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : View, IMainWindow
{
    [Inject]
    public MainWindow(IMainWindowViewModel viewModel, IWindowManager windowManager) : base(windowManager)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
