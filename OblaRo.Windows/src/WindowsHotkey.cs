using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace OblaRo.Windows
{
	/// <summary>
	/// A key with its modifier keys, or a typed character that has no key of its own. Its display
	/// name ("Ctrl+Shift+A", "F5", "?") is also the text it is read back from.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IHotkey), typeof(IWindowsHotkey), typeof(IWpfHotkey))]
	public class WindowsHotkey : Hotkey, IWpfHotkey
	{
		private static readonly KeyConverter KeyConverter = new KeyConverter();
		private static readonly ModifierKeysConverter ModifierKeysConverter = new ModifierKeysConverter();

		/// <summary>
		/// Keys written as the symbol on them, which KeyConverter neither reads nor writes.
		/// </summary>
		private static readonly Dictionary<string, Key> SymbolKeys = new Dictionary<string, Key>
		{
			["→"] = Key.Right, ["←"] = Key.Left, ["↑"] = Key.Up, ["↓"] = Key.Down,
			["."] = Key.OemPeriod, [","] = Key.OemComma, ["["] = Key.OemOpenBrackets, ["]"] = Key.OemCloseBrackets,
			["\\"] = Key.OemPipe, ["/"] = Key.OemQuestion, ["="] = Key.OemPlus,
		};

		private Key _key;
		private ModifierKeys _modifierKeys;
		private string _text;

		/// <summary>
		/// No hotkey.
		/// </summary>
		public WindowsHotkey()
		{
		}

		/// <summary>
		/// Reads a display name; text that names no key is a typed-character hotkey.
		/// </summary>
		public WindowsHotkey(string hotkey)
		{
			if (string.IsNullOrEmpty(hotkey))
				return;

			if (TryParse(hotkey, out var key, out var modifierKeys))
			{
				_key = key;
				_modifierKeys = modifierKeys;
			}
			else
			{
				_text = hotkey;
			}
		}

		/// <summary>
		/// The pressed key with the modifier keys held at the time.
		/// </summary>
		public WindowsHotkey(KeyEventArgs e)
		{
			_key = WpfKeyHelper.GetKey(e);
			_modifierKeys = WpfKeyHelper.GetModifierKeys(e);
		}

		public Key Key => _key;

		public ModifierKeys ModifierKeys => _modifierKeys;

		public override bool IsNone => _key == Key.None && string.IsNullOrEmpty(_text);

		/// <summary>
		/// A hotkey needs a key other than a modifier key alone, or a typed character.
		/// </summary>
		public bool IsValid => !string.IsNullOrEmpty(_text) || WpfKeyHelper.IsValidHotkey(_key);

		public override string DisplayName
		{
			get
			{
				if (!string.IsNullOrEmpty(_text))
					return _text;
				if (_key == Key.None)
					return string.Empty;

				var key = SymbolKeys.FirstOrDefault(s => s.Value == _key).Key ?? KeyConverter.ConvertToInvariantString(_key);
				return _modifierKeys == ModifierKeys.None
					? key
					: ModifierKeysConverter.ConvertToInvariantString(_modifierKeys) + "+" + key;
			}
		}

		public override bool TryGetDigit(out int digit)
		{
			if (_key >= Key.D0 && _key <= Key.D9)
				digit = _key - Key.D0;
			else if (_key >= Key.NumPad0 && _key <= Key.NumPad9)
				digit = _key - Key.NumPad0;
			else
				digit = -1;

			return digit >= 0;
		}

		public override void CopyTo(IHotkey destination, bool deepCopy = false)
		{
			if (destination is not WindowsHotkey hotkey)
				throw new ArgumentException("A Windows hotkey copies only to another.", nameof(destination));

			hotkey._key = _key;
			hotkey._modifierKeys = _modifierKeys;
			hotkey._text = _text;
			hotkey.OnPropertyChanged(nameof(Key));
			hotkey.OnPropertyChanged(nameof(ModifierKeys));
			hotkey.OnPropertyChanged(nameof(DisplayName));
		}

		public override IHotkey Clone(bool deepCopy)
		{
			var clone = new WindowsHotkey();
			CopyTo(clone, deepCopy);
			return clone;
		}

		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			return other is WindowsHotkey hotkey
				&& hotkey._key == _key
				&& hotkey._modifierKeys == _modifierKeys
				&& string.Equals(hotkey._text ?? string.Empty, _text ?? string.Empty, StringComparison.Ordinal);
		}

		public override string ToString() => DisplayName;

		private static bool TryParse(string text, out Key key, out ModifierKeys modifierKeys)
		{
			key = Key.None;
			modifierKeys = ModifierKeys.None;

			// The key is after the last '+', so "Ctrl++" is Ctrl with the '+' key.
			var split = text.Length > 1 ? text.LastIndexOf('+', text.Length - 2) : -1;
			var keyText = split < 0 ? text : text.Substring(split + 1);
			var modifiersText = split < 0 ? null : text.Substring(0, split);

			try
			{
				if ((SymbolKeys.TryGetValue(keyText, out var symbolKey) ? symbolKey : KeyConverter.ConvertFromInvariantString(keyText)) is not Key parsedKey || parsedKey == Key.None)
					return false;
				if (modifiersText is not null)
					modifierKeys = (ModifierKeys)ModifierKeysConverter.ConvertFromInvariantString(modifiersText);
				key = parsedKey;
				return true;
			}
			catch (Exception ex) when (ex is NotSupportedException or ArgumentException or FormatException)
			{
				modifierKeys = ModifierKeys.None;
				return false;
			}
		}
	}
}
