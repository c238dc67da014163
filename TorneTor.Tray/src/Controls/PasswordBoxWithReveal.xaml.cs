/*
 * Shows a password either masked in a PasswordBox or as plain text in a TextBox, switched by a
 * ToggleButton, while the PasswordBox keeps holding the value. Revealing copies the password into
 * the text box and edits there are copied back; hiding empties the text box.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TorneTor.Tray.Controls
{
	/// <summary>
	/// Interaction logic for PasswordBoxWithReveal.xaml
	/// </summary>
	public partial class PasswordBoxWithReveal : UserControl
	{
		private bool _plainTextBoxHadFocus;
		private bool _suppressTextChangeEvent;

		public PasswordBoxWithReveal()
		{
			InitializeComponent();
		}

		private void OnPlainPasswordTextChange(object sender, TextChangedEventArgs e)
		{
			if (sender is not TextBox plainTextBox)
			{
				return;
			}
			// Skips the blanking done by HidePassword, which would otherwise wipe the stored
			// password.
			if (_suppressTextChangeEvent)
			{
				return;
			}
			PasswordValue.Password = plainTextBox.Text;
		}
		private void OnRevealChecked(object sender, RoutedEventArgs e)
		{
			if (sender is not ToggleButton)
			{
				return;
			}

			RevealPassword();
		}
		private void OnRevealUnchecked(object sender, RoutedEventArgs e)
		{
			if (sender is not ToggleButton)
			{
				return;
			}

			HidePassword();
		}

		private void RevealPassword()
		{
			PlainPassword.Text = PasswordValue.Password;
			PlainPassword.Visibility = Visibility.Visible;
			PasswordValue.Visibility = Visibility.Hidden;

			// Focus moves to the text box only if it or the password box had focus.
			if (!_plainTextBoxHadFocus && !PasswordValue.IsFocused)
			{
				return;
			}
			_plainTextBoxHadFocus = false;

			PlainPassword.CaretIndex = PlainPassword.Text.Length;
			PlainPassword.Focus();
		}

		private void HidePassword()
		{
			// Remembered so the next reveal can give focus back to the text box.
			_plainTextBoxHadFocus = PlainPassword.IsFocused;
			_suppressTextChangeEvent = true;
			PlainPassword.Text = string.Empty;
			_suppressTextChangeEvent = false;

			PlainPassword.Visibility = Visibility.Hidden;
			PasswordValue.Visibility = Visibility.Visible;
		}

		public SecureString GetSecurePassword()
		{
			return PasswordValue?.SecurePassword;
		}

		public void ClearPassword()
		{
			PasswordValue.Password = string.Empty;
		}

		public void LoadPassword(string password)
		{
			PasswordValue.Password = password ?? string.Empty;
		}
	}
}
