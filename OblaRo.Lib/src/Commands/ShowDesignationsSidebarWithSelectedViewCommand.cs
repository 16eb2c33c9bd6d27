/*
 * Ties the select-one-and-open behavior to designation scripts. The generic base builds a
 * parameter only from the last focused designations tab or sidebar, and only when exactly one item
 * is selected there, so a selection in another kind of tree is ignored.
 */
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Models;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowDesignationsSidebarWithSelectedViewCommand : ICommand<IShowMediaSidebarViewCommandParameter> { }

/// <summary>
/// Opens the one designation selected in the last focused designations tab or sidebar in a new tab.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowDesignationsSidebarWithSelectedViewCommand))]
public class ShowDesignationsSidebarWithSelectedViewCommand 
    : ShowMediaSidebarWithSelectedViewCommand<DesignationScript, IDesignationsTabViewModel, IDesignationsSidebarViewModel>,
    IShowDesignationsSidebarWithSelectedViewCommand
{
    /// <summary>
    /// Func covariance lets this designations sidebar factory stand in where the base expects any
    /// media sidebar factory.
    /// </summary>
    public ShowDesignationsSidebarWithSelectedViewCommand(Func<MediaTreeSettings, IDesignationsSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show Selected Designation in New Tab";
        DisplayNameMultiLine = "Show Selected" + Str.Nl + "Designation in New Tab";
    }
}
