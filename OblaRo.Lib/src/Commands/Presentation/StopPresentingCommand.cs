    /*
     * Stops presenting in two stages. The first run blanks the presentation content and records
     * that as an undoable action. A later run on blanked content, or any run whose parameter sets
     * DoNotBlankFirst, actually stops. Before stopping, ConfirmClose may ask the user, and ticking
     * a box in that dialog can switch the confirmation setting off.
     */
    using System.Threading.Tasks;
    using OblaRo.Properties;
    using OblaRo.Services;
    using OblaRo.ViewModels;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IStopPresentingCommand : ICommand<IStopPresentingCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IStopPresentingCommand))]
public class StopPresentingCommand : Command<IStopPresentingCommandParameter>, IStopPresentingCommand
{
    public StopPresentingCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = Resources.Presentation_Stop;
        Category = CommandCategory.Presentation;
        InvalidatesWhen.PresentationModeChanged = true;
        Priority = 10;
    }

    protected override bool CanExecuteOverride(IStopPresentingCommandParameter param)
        => CommandContext.NavigationService.Presentation.IsPresenting;

    protected override async Task<CommandResult> ExecuteOverride(IStopPresentingCommandParameter param, IExecutionStatus status)
    {
        var prez = CommandContext.NavigationService.Presentation;
        var content = prez.PresentationContent;
        // The blank state is read before the selection is cleared, and it decides which branch
        // runs.
        var isBlanked = content.IsBlanked();

        prez.ClearDrawingSelection();

        // A null parameter counts as DoNotBlankFirst false, so a first run only blanks and returns
        // Completed while still presenting.
        if (param?.DoNotBlankFirst != true && !isBlanked)
        {
            var blankChange = await content.Blank();
            prez.AddUndoAction(blankChange, new UserAction("Blank Presentation"));
        }
        else
        {
            if (CommandContext.AppSettings.Presentation.ConfirmWhenClosingPresentation)
            {
                if (!await ConfirmClose())
                    return CommandResult.Cancelled;
            }

            await prez.StopPresenting();
        }

        return CommandResult.Completed;
    }

    /// <summary>
    /// Returns true only for the Yes button. If Don't ask again is ticked, the confirmation setting
    /// is turned off whichever button was chosen, Cancel included.
    /// </summary>
    protected async Task<bool> ConfirmClose()
    {
        var vm = CommandContext.NavigationService.CreateMessageDialog();

        var msg = "Are you sure you want to stop presenting?";

        vm.IsApplyToAllVisible = true;
        vm.ApplyToAllCaption = "Don't ask again";

        vm.Configure
        (
            msg,
            "Confirm",
            yesCaption: "Stop Presenting",
            cancelCaption: "Cancel"
        );

        vm.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
        vm.Icon = MessageBoxIcon.Warning;

        var result = await vm.ShowDialog();

        if (vm.ApplyToAll)
            CommandContext.AppSettings.Presentation.ConfirmWhenClosingPresentation = false;

        return result == DialogResult.Yes;
    }
}
