using OblaRo.ViewModels.Designations;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

/******************************************************************************/
[ServiceRegistration(ServiceInstanceScope.SingleInstance, Is<IShowDesignationEditorViewCommand>)]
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
[ServiceRegistration(ServiceInstanceScope.SingleInstance, Is<IShowDashboardViewCommand>)]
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
