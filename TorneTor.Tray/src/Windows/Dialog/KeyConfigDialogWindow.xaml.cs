/*
 * Code-behind for the key configuration dialog: builds its XAML content and binds it to the
 * injected view model.
 */
namespace TorneTor.Tray.Windows.Dialog;

public partial class KeyConfigDialogWindow : View, IKeyConfigDialogWindow
{
    public KeyConfigDialogWindow(IKeyConfigDialogViewModel viewModel, IWindowManager windowManager) : base(windowManager)
    {
        this.InitializeComponent();

        // Assigned after InitializeComponent so every XAML binding reads its values from this view
        // model.
        this.DataContext = viewModel;
    }
}
