using System.Windows;

namespace OblaRo.Commands;

/// <summary>
/// The command of a menu item that opens a submenu; its parameter is the menu item.
/// </summary>
public interface ISubMenuParentCommand : ICommand<FrameworkElement>
{
}
