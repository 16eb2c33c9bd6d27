/*
 * Saves the tune position in the last focused designation editor without moving tuning on to
 * another point. Both CanExecute and Execute resolve the editor through the navigation service and
 * require its tuning model to allow clip tuning. If no editor resolves, the command is disabled or
 * cancels.
 */
using Autofac;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Designations;

public interface ISaveTunePositionCommand : ICommand { }

/// <summary>
/// Saves the tune position in the last focused designation editor.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISaveTunePositionCommand))]
public class SaveTunePositionCommand : Command, ISaveTunePositionCommand
{
    public SaveTunePositionCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Save Tune Position";
        Category = CommandCategory.Designations;
        Priority = 1;
    }

    protected override bool CanExecuteOverride()
    {
        IDesignationEditorViewModel? editor;

        // The editor is resolved before its tuning model is read, so a missing editor gives false
        // rather than a null access.
        if (!CommandContext.NavigationService.TryGetLastFocused(out editor))
        {
            return false;
        }

        return (editor.TuningModel.CanTuneClip);
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        IDesignationEditorViewModel? vm;

        if (!CommandContext.NavigationService.TryGetLastFocused(out vm))
        {
            return CommandResult.Cancelled;
        }

        // Rechecked at run time because the editor state may have changed since CanExecute.
        if (!vm.TuningModel.CanTuneClip)
        {
            return CommandResult.Cancelled;
        }

        // Only the position is saved; this command leaves the tuning flags unchanged.
        await vm.SaveTunePosition();
        return CommandResult.Completed;
    }
}
