/*
 * A hotkey command that closes the designation dashboard of the current presentation. If the
 * dashboard is not shown, it reports Cancelled and does nothing. Otherwise it awaits TryClose and
 * reports Completed, whatever TryClose returns. It reads the dashboard from the presentation
 * context.
 */
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using System;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IHideDashboardViewCommand))]
    public class HideDashboardViewViewCommand : HotkeyCommand, IHideDashboardViewCommand
    {
        public HideDashboardViewViewCommand(
            Lazy<IDesignationDashboardViewModel> dashboard,
            ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Hide Designation Dashboard";
        }

        protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
        {
            var dashboard = OblaRoContext.Presentation.Dashboard;
            if (!dashboard.IsShown)
            {
                return CommandResult.Cancelled;
            }

            await dashboard.TryClose();
            return CommandResult.Completed;
        }
    }
}
