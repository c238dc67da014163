/*
 * Records a hotkey from key presses in a text box. A clear key resets it to KeyBind.None, a
 * confirm key raises OnConfirmKeyPressed, and any other non-modifier key pressed with at least one
 * modifier held becomes the new KeyBind unless it is forbidden. Load must run first, because the
 * key handler reads the arrays it stores.
 */
using System;
using System.Windows.Input;

using TorneTor.Service;
using TorneTor.Tray.Resource;
using TorneTor.Tray.Utils;
using TorneTor.Tray.ViewBehaviors;

using CommunityToolkit.Mvvm.ComponentModel;

using Vanara.PInvoke;

namespace TorneTor.Tray.Controls
{
	public sealed partial class KeyConfigurationViewModel : ObservableObject, IKeyConfigurationViewModel, ITextBoxPreviewKeyDownBehavior
	{
		private readonly IEventArgsConverter _argsConverter;
		private readonly IKeyboardResource _keyboardResource;
		[ObservableProperty, NotifyPropertyChangedFor(nameof(HotKeyText))]
		private KeyBind _hotKey;
		private User32.VK[] _clearKeys;
		private User32.VK[] _confirmKeys;
		private KeyBind[] _forbiddenKeyBinds;

		public event Action OnConfirmKeyPressed;

		public KeyConfigurationViewModel(IEventArgsConverter argsConverter, IKeyboardResource keyboardResource)
		{
			_argsConverter = argsConverter;
			_keyboardResource = keyboardResource;
		}

		public string HotKeyText => HotKey.ToDisplayString();

		public void Load(KeyBind initialKeyValue, User32.VK[] clearKeys, User32.VK[] confirmKeys, KeyBind[] forbiddenKeyBinds)
		{
			HotKey = initialKeyValue;
			_clearKeys = clearKeys;
			_confirmKeys = confirmKeys;
			_forbiddenKeyBinds = forbiddenKeyBinds;
		}

		public void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			IKeyDownEventArgs args = _argsConverter.Convert(e);
			// Set before any check, so every key press, accepted or not, is reported as handled.
			args.Handled = true;
			ModifierKeys activeModifiers = _keyboardResource.ActiveModifiers;
			Key activeKey = args.Key;
			// While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
			if (activeKey == Key.System)
			{
				activeKey = args.SystemKey;
			}
			// Converts the WPF key to its Win32 virtual-key code, truncated to a byte, so it can
			// be compared with the clear and confirm keys.
			User32.VK pressedVk = (User32.VK)(byte)KeyInterop.VirtualKeyFromKey(activeKey);
			if (IsClearKey(pressedVk))
			{
				HotKey = KeyBind.None;
				return;
			}
			if (IsConfirmKey(pressedVk))
			{
				OnConfirmKeyPressed?.Invoke();
				return;
			}
			// Clear and confirm keys work on their own, but a new binding needs at least one
			// modifier held.
			if (activeModifiers == ModifierKeys.None)
			{
				return;
			}
			// A bare modifier press, such as Ctrl while Ctrl is held, is ignored until a real key
			// follows.
			if (IsKeyAModifier(activeKey))
			{
				return;
			}
			// WPF's ModifierKeys carry the same bits as the Win32 MOD_ flags (Alt 1, Control 2, Shift 4, Windows 8).
			KeyBind keyBind = new KeyBind(pressedVk, (User32.HotKeyModifiers)activeModifiers);
			if (IsKeyBindForbidden(keyBind))
			{
				return;
			}
			HotKey = keyBind;
		}

		private bool IsConfirmKey(User32.VK pressedVk)
		{
			return _confirmKeys.Contains(pressedVk);
		}

		private bool IsClearKey(User32.VK pressedVk)
		{
			return _clearKeys.Contains(pressedVk);
		}

		private bool IsKeyBindForbidden(KeyBind keyBind)
		{
			return _forbiddenKeyBinds.Contains(keyBind);
		}

		private static bool IsKeyAModifier(Key key)
		{
			return key is Key.LeftShift or Key.RightShift
			   or Key.LeftCtrl or Key.RightCtrl
			   or Key.LeftAlt or Key.RightAlt
			   or Key.LWin or Key.RWin
			   or Key.Clear or Key.OemClear or Key.Apps;
		}
	}
}
