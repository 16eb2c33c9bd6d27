namespace OblaRo.Windows
{
	/// <summary>
	/// A hotkey read from a WPF key event.
	/// </summary>
	public interface IWpfHotkey : IWindowsHotkey
	{
	}
}
