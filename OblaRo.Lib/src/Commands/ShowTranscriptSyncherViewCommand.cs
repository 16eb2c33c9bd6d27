/*
 * Opens the transcript sync utility for the current case and defines its parameter type, which
 * adds an InputMode to the record parameter. When InputMode is RecordParameter, the command needs
 * at least one DesignationScript from GetRecords before it can run. Any other mode, or a null
 * parameter, can always run.
 */
using OblaRo.Threading;
using System.Threading.Tasks;
using OblaRo.ViewModels.Designations;
using OblaRo.Services;
using OblaRo.Models;

namespace OblaRo.Commands;

public class ShowTranscriptSyncherCommandParameter : RecordCommandParameter, IShowTranscriptSyncherViewCommandParameter
{
    public TranscriptSyncherInput InputMode { get; set; }
}

public interface IShowTranscriptSyncherViewCommand : ICommand<IShowTranscriptSyncherViewCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowTranscriptSyncherViewCommand))]
public class ShowTranscriptSyncherViewCommand : RecordCommandBase<IShowTranscriptSyncherViewCommandParameter>, IShowTranscriptSyncherViewCommand
{
    private readonly Func<ICaseContext, ITranscriptSyncherViewModel> _syncherFactory;

    public ShowTranscriptSyncherViewCommand(Func<ICaseContext, ITranscriptSyncherViewModel> syncherFactory, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Transcript Sync Utility";
        _syncherFactory = syncherFactory;
    }

    protected override bool CanExecuteOverride(IShowTranscriptSyncherViewCommandParameter? parameter, ICaseContext caseContext)
    {
        if (parameter?.InputMode != TranscriptSyncherInput.RecordParameter)
            return true;
        return GetRecords<DesignationScript>(parameter, true, true).Any();
    }

    protected override async Task<CommandResult> ExecuteOverride(IShowTranscriptSyncherViewCommandParameter? parameter, ICaseContext caseContext, IExecutionStatus status)
    {
        ITranscriptSyncherViewModel viewModel = _syncherFactory(caseContext);
        // Show is started but not awaited yet, so the view model can still be changed below while
        // it is being shown.
        Task<DialogResult> showTask = CommandContext.NavigationService.Show(viewModel);
            
        // The records are read again here with the same arguments that CanExecuteOverride uses.
        if (parameter?.InputMode == TranscriptSyncherInput.RecordParameter &&
            GetRecords<DesignationScript>(parameter, true, true).Any())
        {
            viewModel.SuppressInstructions = true;
            // The one-second delay comes after the flag is set and before the dialog task is
            // awaited.
            await Task.Delay(1000);
        }

        // The command completes only when the task returned by Show ends.
        await showTask;
        return CommandResult.Completed;
    }
}
