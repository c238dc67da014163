/*
 * Tenant selection dialog window; its XAML binds to the injected view model, and View receives the
 * window manager.
 */
using System.Windows;

namespace TorneTor.Tray.Windows.Dialog
{
	public partial class TenantSelectionDialogWindow : View, ITenantSelectionDialogWindow
	{
		public TenantSelectionDialogWindow ( ITenantSelectionDialogViewModel viewModel, IWindowManager windowManager ) : base( windowManager )
		{
			InitializeComponent();
			DataContext = viewModel;
		}
	}
}
