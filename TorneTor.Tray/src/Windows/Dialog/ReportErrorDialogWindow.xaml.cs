/*
 * Error-report dialog window that passes the window manager to the View base and binds its XAML to
 * the injected report-error view model.
 */
using System.Windows;

namespace TorneTor.Tray.Windows.Dialog
{
	/// <summary>
	/// Interaktionslogik für ReportErrorDialogWindow.xaml
	/// </summary>
	public partial class ReportErrorDialogWindow : View, IReportErrorDialogWindow
	{
		public ReportErrorDialogWindow ( IReportErrorDialogViewModel viewModel, IWindowManager windowManager ) : base( windowManager )
		{
			InitializeComponent();
			DataContext = viewModel;
		}
	}
}
