/*
 * Question dialog window; it passes the window manager to View and binds its XAML to the injected
 * question view model.
 */
using System.Runtime.Versioning;
using System.Windows;

namespace TorneTor.Tray.Windows.Dialog
{
	public partial class QuestionDialog : View, IQuestionDialogWindow
	{
		public QuestionDialog ( IQuestionDialogViewModel viewModel, IWindowManager windowManager ) : base( windowManager )
		{
			InitializeComponent();
			DataContext = viewModel;
		}
	}
}
