using TorneTor.Tray.Windows.Search.Controls;
using Ninject;

namespace TorneTor.Tray.Windows.Search;

/// <summary>
///     Interaction logic for SearchWindow.xaml
/// </summary>
public partial class SearchWindow : View, ISearchWindow
{
    [Inject]
    public SearchWindow(
        ISearchWindowViewModel viewModel,
        IWindowManager windowManager) :
        base(windowManager) {
        InitializeComponent();
        // Set after InitializeComponent so bindings in the XAML resolve against the injected view
        // model.
        this.DataContext = viewModel;
    }
}
