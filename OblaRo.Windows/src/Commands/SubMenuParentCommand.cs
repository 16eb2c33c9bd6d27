/*
 * Decides whether a parent menu entry is enabled by looking at its child items, and does nothing
 * when executed.
 */
using OblaRo.Commands;
using OblaRo.Services;
using OblaRo.Threading;

using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Windows.Commands
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(ISubMenuParentCommand))]
    public class SubMenuParentCommand : Command<FrameworkElement>, ISubMenuParentCommand
    {
        #region constructors

        public SubMenuParentCommand(ICommandContext commandContext)
            : base(commandContext)
        { }
        #endregion

        protected override bool CanExecuteOverride(FrameworkElement menuItem)
        {
            // Anything that is not an ItemsControl, or one with no items, is disabled.
            if(!(menuItem is ItemsControl parentMenu) || parentMenu.Items.Count == 0)
                return false;

            // All() is true on an empty sequence, so a menu whose items contain no MenuItem at all
            // is also disabled.
            if(parentMenu.Items.OfType<MenuItem>().All(i => i.Visibility != Visibility.Visible))
                return false;

            var children = parentMenu.Items.OfType<ICommandSource>()
                                     .Where(i => i.Command != null)
                                     .ToList();
            // Visible children that carry no commands leave the parent enabled.
            if(!children.Any())
                return true;

            return children.Any(i => i.Command.CanExecute(i.CommandParameter));
        }

        protected override Task<CommandResult> ExecuteOverride(FrameworkElement menuItemm, IExecutionStatus status)
        {
            // Runs no action and reports completion at once.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
