/*
 * Code-behind for the fatal error dialog: builds its XAML content, then makes the injected view
 * model the binding source.
 */
using System.Windows.Controls;

namespace TorneTor.Tray.Windows.Dialog;

public partial class FatalErrorDialogWindow : View, IFatalErrorDialogWindow

{
    public FatalErrorDialogWindow(IFatalErrorDialogViewModel viewModel, IWindowManager windowManager) : base(windowManager)
    {
        this.InitializeComponent();

        // Assigned after InitializeComponent so every XAML binding reads its values from this view
        // model.
        this.DataContext = viewModel;
    }
}
