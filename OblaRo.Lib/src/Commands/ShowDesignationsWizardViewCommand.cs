/*
 * Opens the designation wizard for the current case and, in record-parameter mode, feeds it the
 * selected designation scripts while it is open. The answer the dialog returns decides whether the
 * command counts as completed or cancelled.
 */
using OblaRo.Threading;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands;

/******************************************************************************/
public interface IShowDesignationsWizardViewCommand : ICommand<IShowDesignationWizardViewCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowDesignationsWizardViewCommand))]
public class ShowDesignationsWizardViewCommand : RecordCommandBase<IShowDesignationWizardViewCommandParameter>, IShowDesignationsWizardViewCommand
{
    /**************************************************************************/
    public ShowDesignationsWizardViewCommand(
        Func<ICaseContext, IDesignationsWizardViewModel> wizardFactory,
        ICommandContext commandContext)
        : base (commandContext)
    {
        DisplayName = "Show Designation Wizard";
        _wizardFactory = wizardFactory;
    }

    /**************************************************************************/
    protected override bool CanExecuteOverride(
        IShowDesignationWizardViewCommandParameter? parameter,
        ICaseContext caseContext)
    {
        // Only record-parameter mode depends on the selection, and it needs at least one
        // designation script among the records; every other mode is always enabled.
        if (parameter == null || parameter.InputMode != DesignationWizardInput.RecordParameter)
            return true;

        return GetRecords<DesignationScript>(parameter).Any();
    }

    /**************************************************************************/
    protected override async Task<CommandResult> ExecuteOverride(
        IShowDesignationWizardViewCommandParameter? parameter,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        var wizard   = _wizardFactory(caseContext);
        // The dialog task is started but awaited only at the end, so scripts can be added while
        // the wizard is showing.
        var showTask = wizard.ShowDialog();

        if (parameter?.InputMode == DesignationWizardInput.RecordParameter)
        {
            var scripts = GetRecords<DesignationScript>(parameter);

            if (scripts.Any())
            {
                // Instructions are turned off when scripts are supplied; the one-second pause
                // falls between opening the wizard and adding the scripts.
                wizard.SuppressInstructions = true;
                await Task.Delay(1000);

                Log.Info($"Adding {scripts.Count} records to designation wizard.",
                    LogAspect.Designations_Wizardry);

                await wizard.AddScripts(scripts);
            }
        }

        // Any answer other than Yes counts as cancelled and is logged as such.
        if (await showTask != DialogResult.Yes)
        {
            Log.Info("Designation wizard was cancelled.",
                LogAspect.Designations_Wizardry);

            return CommandResult.Cancelled;
        }

        Log.Info("Designation wizard was saved and closed.",
            LogAspect.Designations_Wizardry);

        return CommandResult.Completed;
    }

    private readonly Func<ICaseContext, IDesignationsWizardViewModel> _wizardFactory;
}
