using System.Windows;
using System.Windows.Controls;

using TorneTor.Tray.Utils;


namespace TorneTor.Tray.Controls
{
	/// <summary>
	/// Interaction logic for UserTenantSelection.xaml
	/// </summary>
	public partial class UserTenantSelection : UserControl
	{
		/// <summary>
		/// The controls in this view take their content and behaviour from the XAML alone.
		/// </summary>
		public UserTenantSelection()
		{
			InitializeComponent();
		}
	}
}
