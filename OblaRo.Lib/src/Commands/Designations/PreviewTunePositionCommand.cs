/*
 * Plays the tune position of a designation editor. The enable check depends on the hotkey-focused
 * view model being a designation editor. Execution instead looks up the last-focused editor and
 * also needs that editor's media to be loaded.
 */
using Autofac;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Designations;

public interface IPreviewTunePositionCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPreviewTunePositionCommand))]
public class PreviewTunePositionCommand : Command, IPreviewTunePositionCommand
{
    public PreviewTunePositionCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Preview Tune Position";
        Category = CommandCategory.Designations;
        Priority = 1;
    }

    protected override bool CanExecuteOverride()
    {
        return (CommandContext.NavigationService.HotkeyFocusedViewModel is IDesignationEditorViewModel);
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        IDesignationEditorViewModel? editor;

        // TryGetLastFocused fails when no designation editor has been found. That failure, or
        // unloaded media, cancels the command before anything plays.
        if (!CommandContext.NavigationService.TryGetLastFocused(out editor) || !editor.IsMediaLoaded)
        {
            return CommandResult.Cancelled;
        }

        await editor.PlayTunePosition();
        return CommandResult.Completed;
    }
}
