/*
 * Progress dialog window; the base View receives the window manager, and its XAML binds to the
 * injected view model.
 */
using System.Windows;

namespace TorneTor.Tray.Windows.Dialog
{
	public partial class ProgressDialogWindow : View, IProgressDialogWindow
	{
		public ProgressDialogWindow ( IProgressDialogViewModel viewModel, IWindowManager windowManager ) : base( windowManager )
		{
			InitializeComponent();
			DataContext = viewModel;
		}
	}
}
