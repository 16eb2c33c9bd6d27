using System.Windows.Input;

namespace OblaRo.Windows
{
	/// <summary>
	/// Interface for a hotkey that has a base Windows <see cref="Key"/>.
	/// </summary>
	public interface IWindowsHotkey : IHotkey
	{
		/// <inheritdoc cref="Key"/>
		new System.Windows.Input.Key Key { get; }

		/// <inheritdoc cref="ModifierKeys"/>
		new System.Windows.Input.ModifierKeys ModifierKeys { get; }

		/// <inheritdoc cref="IsValid"/>
		new bool IsValid { get; }
	}
}
