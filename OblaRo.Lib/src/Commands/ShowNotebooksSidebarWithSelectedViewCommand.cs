/*
 * Ties the select-one-and-open behavior to notebooks. The generic base builds a parameter only
 * from the last focused notebooks tab or sidebar, and only when exactly one item is selected
 * there.
 */
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Models;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowNotebooksSidebarWithSelectedViewCommand : ICommand<IShowMediaSidebarViewCommandParameter> { }

/// <summary>
/// Opens the one notebook selected in the last focused notebooks tab or sidebar in a new tab.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowNotebooksSidebarWithSelectedViewCommand))] 
public class ShowNotebooksSidebarWithSelectedViewCommand 
    : ShowMediaSidebarWithSelectedViewCommand<Notebook, INotebooksTabViewModel, INotebooksSidebarViewModel>, 
    IShowNotebooksSidebarWithSelectedViewCommand
{
    /// <summary>
    /// Func covariance lets the notebooks sidebar factory stand in for the base's media sidebar
    /// factory.
    /// </summary>
    public ShowNotebooksSidebarWithSelectedViewCommand(Func<MediaTreeSettings, INotebooksSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show Selected Notebook in New Tab";
        DisplayNameMultiLine = "Show Selected" + Str.Nl + "Notebook in New Tab";
    }
}
