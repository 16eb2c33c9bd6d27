/*
 * Shows the database tools dialog, reusing one that is already shown. It can also select the
 * backup, first aid or optimize tool whose model type matches the parameter.
 */
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

/******************************************************************************/
public interface IShowDatabaseToolsCommand : ICommand<Type?> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowDatabaseToolsCommand))]
public class ShowDatabaseToolsCommand : Command<Type?>, IShowDatabaseToolsCommand
{
    /**************************************************************************/
    public ShowDatabaseToolsCommand(
        Func<IDatabaseToolsViewModel> toolsFactory,
        ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Show Database Tools";
        _toolsFactory = toolsFactory;
    }

    /**************************************************************************/
    protected override async Task<CommandResult> ExecuteOverride(
        Type? parameter,
        IExecutionStatus status)
    {
        var didCreate = false;
        // Find looks for an open dialog whose IsShown is true, so a second window is not created
        // while one is showing.
        var dlg = await CommandContext.NavigationService.Find<IDatabaseToolsViewModel>(
            t => t.IsShown);

        if (dlg == null)
        {
            didCreate = true;
            dlg = _toolsFactory();
        }

        // The models are checked in the order backup, first aid, optimize, and the first whose
        // runtime type is assignable to the parameter wins; with no match the current selection
        // stays.
        if (parameter != null)
        {
            if (parameter.IsAssignableFrom(dlg.BackupModel.GetType()))
            {
                dlg.SelectedToolModel = dlg.BackupModel;
            }
            else if (parameter.IsAssignableFrom(dlg.FirstAidModel.GetType()))
            {
                dlg.SelectedToolModel = dlg.FirstAidModel;
            }
            else if (parameter.IsAssignableFrom(dlg.OptimizeModel.GetType()))
            {
                dlg.SelectedToolModel = dlg.OptimizeModel;
            }
        }

        // An existing dialog only has its selection changed; a dialog created here is shown after
        // its tool is selected.
        if (didCreate)
            await dlg.ShowDialog();

        return CommandResult.Completed;
    }

    private readonly Func<IDatabaseToolsViewModel> _toolsFactory;
}
