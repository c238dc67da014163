/*
 * Code-behind for the data path window: builds its XAML content and binds it to the injected view
 * model.
 */
namespace TorneTor.Tray.Windows.Dialog;

public partial class DataPathWindow : View, IDataPathWindow
{
    public DataPathWindow(IDataPathWindowViewModel viewModel, IWindowManager windowManager) : base(windowManager)
    {
        this.InitializeComponent();

        // Bindings in the XAML resolve against this view model once InitializeComponent has built
        // the element tree.
        this.DataContext = viewModel;
    }
}
