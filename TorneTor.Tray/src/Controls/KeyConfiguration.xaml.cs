/*
 * Hosts a hotkey editor whose HotKey value is a dependency property that binds two-way by default,
 * and passes its text box to WPFUtils along with the current data context.
 */
using System.Windows;
using System.Windows.Controls;

using TorneTor.Service;
using TorneTor.Tray.Utils;

namespace TorneTor.Tray.Controls
{
	public partial class KeyConfiguration : UserControl
	{
		public static readonly DependencyProperty HOTKEY_PROPERTY = DependencyProperty.RegisterAttached("HotKey", typeof(KeyBind), typeof(KeyConfiguration), new FrameworkPropertyMetadata(null) { BindsTwoWayByDefault = true });

		public KeyBind HotKey
		{
			get => (KeyBind)GetValue(HOTKEY_PROPERTY);
			set => SetValue(HOTKEY_PROPERTY, value);
		}

		public KeyConfiguration()
		{
			InitializeComponent();

			DataContextChanged += OnDataContextChanged;
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Runs on each data context change, so WPFUtils always gets the current data context
			// together with the text box.
			WPFUtils.RegisterTextBoxPreviewKeyDownEvent(DataContext, HotkeyTextBox);
		}
	}
}
