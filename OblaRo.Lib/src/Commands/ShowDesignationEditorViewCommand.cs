/*
 * Registers two single-instance commands that each open a designation view docked at the bottom.
 * Each constructor only passes its view model factory to ShowDockableViewCommandBase and sets
 * names. The base builds a fresh view model on every run, shows it, and lets the command run
 * without a valid license.
 */
using OblaRo.ViewModels.Designations;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

/******************************************************************************/
public interface IShowDesignationEditorViewCommand : ICommand<object> { }

/// <summary>
/// The interface registration shares one instance, so the names set in the constructor are what
/// every caller sees.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowDesignationEditorViewCommand))]
public class ShowDesignationEditorViewCommand
    : ShowDockableViewCommandBase<IDesignationEditorViewModel>, IShowDesignationEditorViewCommand
{
    /**************************************************************************/
    public ShowDesignationEditorViewCommand(
        Func<IDesignationEditorViewModel> factory,
        ICommandContext commandContext)
        : base(factory, commandContext)
    {
        DisplayName = "Show Designation Editor";
    }
}

/******************************************************************************/
public interface IShowDashboardViewCommand : ICommand<object> { }

/// <summary>
/// Same pattern as the editor command, with the dashboard view model and a two-line caption.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowDashboardViewCommand))]
public class ShowDashboardViewCommand
    : ShowDockableViewCommandBase<IDesignationDashboardViewModel>, IShowDashboardViewCommand
{
    /**************************************************************************/
    public ShowDashboardViewCommand(
        Func<IDesignationDashboardViewModel> factory,
        ICommandContext commandContext)
        : base(factory, commandContext)
    {
        DisplayName = "Show Designation Dashboard";
        // Two-line variant of the display name, split after "Designation".
        DisplayNameMultiLine = "Show Designation" + Str.Nl + "Dashboard";
    }
}
