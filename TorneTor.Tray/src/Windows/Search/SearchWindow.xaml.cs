using System.Windows.Controls;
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

    // A changed sort order or search mode lets the view model search again; the selection itself
    // reaches it through the binding first.
    private void OnSortOrderSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        (DataContext as SearchWindowViewModel)?.SortOrderChangedCommand.Execute(null);
    }

    private void OnSearchModeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        (DataContext as SearchWindowViewModel)?.SearchModeChangedCommand.Execute(null);
    }
}
