/*
 * Code-behind for the input dialog window: builds its XAML content, then makes the injected view
 * model the binding source.
 */
using System.Windows.Controls;

namespace TorneTor.Tray.Windows.Dialog;

public partial class InputDialogWindow : View, IInputDialogWindow
{
    public InputDialogWindow(IInputDialogViewModel viewModel, IWindowManager windowManager) : base(windowManager)
    {
        this.InitializeComponent();

        // Set after the XAML tree exists, so the bindings in the markup resolve against this view
        // model.
        this.DataContext = viewModel;
    }
}
