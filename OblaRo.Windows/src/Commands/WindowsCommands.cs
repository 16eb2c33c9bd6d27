/*
 * Registers one singleton under both IWindowsCommands and ICommands, passing its four command
 * groups to the shared command base and adding a sub-menu parent command.
 */
using OblaRo.Commands;
using OblaRo.Services;

namespace OblaRo.Windows.Commands
{
    [OblaRo.ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IWindowsCommands), typeof(ICommands))]
    public class WindowsCommands : OblaRo.Commands.Commands, IWindowsCommands
    {
        public WindowsCommands(
            ICommandManager commandManager,
            IAnnotationCommands annotations,
            IDesignationCommands designations,
            IPresentationCommands presentation)
            : base(commandManager, annotations, designations, presentation)
        {
        }

        /// <summary>
        /// Looked up through the inherited Get on each access rather than stored in a field.
        /// </summary>
        public ISubMenuParentCommand SubMenuParent => Get<ISubMenuParentCommand>();
    }
}
