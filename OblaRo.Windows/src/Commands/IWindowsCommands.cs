namespace OblaRo.Windows.Commands
{
	/// <summary>
	/// Specifies commands for the OblaRo.Windows library.
	/// </summary>
	public interface IWindowsCommands : OblaRo.Commands.ICommands
	{
		/// <summary>Command to invoke a parent menu's options screen.</summary>
		ISubMenuParentCommand SubMenuParent { get; }
	}
}
