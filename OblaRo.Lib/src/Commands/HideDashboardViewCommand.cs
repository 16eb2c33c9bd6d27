using System.Threading.Tasks;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;


/// <summary>
/// Interface for the <see cref="HideDashboardViewCommand"/>.
/// </summary>
public interface IHideDashboardViewCommand : ICommand { }


/// <summary>
/// Command to close/hide the designation dashboard view.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IHideDashboardViewCommand))]
public class HideDashboardViewCommand : Command, IHideDashboardViewCommand
{
  // [.ctor]
  public HideDashboardViewCommand(ICommandContext commandContext)
    : base(commandContext)
  {
    DisplayName = "Hide Designation Dashboard";
  }

  /// <summary>
  /// Hiding a dashboard that is already hidden is reported as Cancelled, so callers can tell a
  /// no-op from a real close.
  /// </summary>
  protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
  {
    var dashboard = CommandContext.NavigationService.Presentation.Dashboard;

    // If the dashboard is not visible, we are done.
    if (!dashboard.IsShown)
    {
      return CommandResult.Cancelled;
    }

    // The result of TryClose isn't checked, so Completed is returned even if the close was
    // refused.
    await dashboard.TryClose();
    return CommandResult.Completed;
  }

}
