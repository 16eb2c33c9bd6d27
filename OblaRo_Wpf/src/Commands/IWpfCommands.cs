namespace OblaRo.Commands;

/// <summary>
/// The program's commands, with the ones only the WPF views use.
/// </summary>
public interface IWpfCommands : ICommands
{
    /// <summary>
    /// Enables a menu item that opens a submenu while any of its items can run.
    /// </summary>
    ISubMenuParentCommand SubMenuParent { get; }
}
