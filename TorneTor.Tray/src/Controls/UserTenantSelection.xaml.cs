using System.Windows;
using System.Windows.Controls;

using TorneTor.Tray.Controls.ViewModel;


namespace TorneTor.Tray.Controls
{
	/// <summary>
	/// Interaction logic for UserTenantSelection.xaml
	/// </summary>
	public partial class UserTenantSelection : UserControl
	{
		public UserTenantSelection()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Each change of the filter text lets the view model filter the listed tenants.
		/// </summary>
		private void OnFilterTextChanged(object sender, TextChangedEventArgs e)
		{
			(DataContext as UserTenantSelectionViewModel)?.FilterTextChangedCommand.Execute(null);
		}
	}
}
