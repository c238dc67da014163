/*
 * Code-behind for a list control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace TorneTor.Tray.Controls
{
	public partial class KeyConfigurationList : UserControl
	{
		public KeyConfigurationList()
		{
			InitializeComponent();
		}
	}
}
