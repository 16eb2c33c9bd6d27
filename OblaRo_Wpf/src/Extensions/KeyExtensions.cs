/*
 * Classifies WPF Key values by ranges of the Key enum, and turns a key into the character it would
 * type. On Windows this goes through the keyboard layout and current key state, elsewhere through
 * KeyConverter. The two TryGetChar overloads hand off to each other, and both test IsWindows the
 * same way, so they never call back and forth endlessly.
 */
using System.Windows.Input;
using Win32 = OblaRo.Windows.Win32;

namespace OblaRo.Extensions;

public static class KeyExtensions
{
	public static bool IsFunctionKey(this Key k)
	{
		switch (k)
		{
			case >= Key.F1 and <= Key.F24:
				return true;
		}

		return false;
	}

	public static bool IsLetterKey(this Key k)
	{
		return k is >= Key.A and <= Key.Z;
	}

	public static bool IsDigitKey(this Key k)
	{
		switch (k)
		{
			case >= Key.D0 and <= Key.D9:
			case >= Key.NumPad0 and <= Key.NumPad9:
				return true;
		}

		return false;
	}

	public static bool IsSlashKey(this Key k)
	{
		return k.EqualsAny(Key.Divide, Key.OemBackslash, Key.OemPipe, Key.OemQuestion);
	}

	public static bool IsArrowKey(this Key k)
	{
		return k.EqualsAny(Key.Left, Key.Up, Key.Right, Key.Down);
	}

	public static bool IsHyphenKey(this Key k)
	{
		return k.EqualsAny(Key.Subtract, Key.OemMinus);
	}

	public static bool TryGetChar(this Key key, out char ch)
	{
		if (OblaRo.Globals.Platform.Runtime.IsWindows)
		{
			// GetKeyboardState fills one byte per virtual key, 256 in all, so the current Shift
			// and Caps Lock state shapes the resulting character.
			var bytes = new byte[256];
			Win32.User32.GetKeyboardState(bytes);

			return key.TryGetChar(bytes, out ch);
		}
		else
		{
			switch (key)
			{
				// Outside Windows, only keys from D0 to Z are tried, and only a single-character
				// name from KeyConverter counts; modifier state plays no part.
				case >= Key.D0 and <= Key.Z:
					{
						var converter = new KeyConverter();
						string result = converter.ConvertToString(key);
						if (result.Length != 1)
						{
							ch = default;
							return false;
						}
						ch = result[0];
						return true;
					}
			}

			ch = default;
			return false;
		}
	}

	public static bool TryGetChar(this Key key, byte[] keyboardState, out char ch)
	{
		if (!OblaRo.Globals.Platform.Runtime.IsWindows)
		{
			if (key.TryGetChar(out ch))
				return true;

			ch = '\0';
			return false;
		}
		else
		{
			int virtualKey = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);

			// Get the scan code, ignore special left vs. right keys
			uint scanCode = Win32.User32.MapVirtualKey(
				(uint)virtualKey,
				Win32.User32.MapType.MAPVK_VK_TO_VSC);

			var chars = new System.Text.StringBuilder(2);
			// ToUnicode writes at most two chars into this buffer. It returns 0 when the key has
			// no character and -1 for a dead key that waits for the next keystroke.
			int length = Win32.User32.ToUnicode(
				(uint)virtualKey,
				scanCode,
				keyboardState,
				chars,
				chars.Capacity,
				(uint)0);

			if (length == 0 ||  // No character from this key
				length == -1)   // Dead key
			{
				ch = default;
				return false;
			}
			else
			{
				// Take the first char
				ch = chars[0];
				return true;
			}
		}
	}
}
