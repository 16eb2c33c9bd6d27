/*
 * Saves the current tune position in the last-focused designation editor, then moves tuning to the
 * next target. A clip start moves to its stop, a clip stop moves to the next scene's start, and a
 * link start moves to the next link. Both the enable check and execution require the editor's
 * tuning model to report that a clip can be tuned.
 */
using Autofac;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Designations;

public interface ISaveTunePositionAndSelectNextCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISaveTunePositionAndSelectNextCommand))]
public class SaveTunePositionAndSelectNextCommand : Command, ISaveTunePositionAndSelectNextCommand
{
    public SaveTunePositionAndSelectNextCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Save Tune Position and Select Next";
        DisplayNameMultiLine = $"Save Tune Position{Str.Nl}and Select Next";
        Category = CommandCategory.Designations;
        Priority = 1;
    }

    protected override bool CanExecuteOverride()
    {
        IDesignationEditorViewModel? editor;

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

        // Repeats the enable test so that nothing is saved when clip tuning is unavailable.
        if (!vm.TuningModel.CanTuneClip)
        {
            return CommandResult.Cancelled;
        }

        await vm.SaveTunePosition();

        // Only one branch of this else-if chain runs. If a clip stop is being tuned but
        // SelectNextScene returns false, control falls through to the link-start test.
        if (vm.TuningModel.IsTuningClipStart)
        {
            vm.TuningModel.IsTuningClipStop = true;
        }
        else if (vm.TuningModel.IsTuningClipStop && await vm.SelectNextScene())
        {
            vm.TuningModel.IsTuningClipStart = true;
        }
        else if (vm.TuningModel.IsTuningLinkStart)
        {
            ILinkViewModel? selectedLink = vm.SelectedLink;

            if (selectedLink != null)
            {
                // IndexOf gives -1 when the selected link is not in Links, so the following step
                // selects the first link. When the selected link is the last one, tuning switches
                // to the clip stop instead of advancing.
                int index = vm.Links.IndexOf(selectedLink);

                if (index < vm.Links.Count - 1)
                {
                    await Task.Delay(100);
                    vm.SelectedLink = vm.Links[index + 1];
                    await Task.Delay(100);
                    // Link tuning is activated only after the next link has become the selected
                    // link, with a 100 ms pause before each of the two steps.
                    vm.SetLinkTuningActive();
                }
                else
                {
                    vm.TuningModel.IsTuningClipStop = true;
                }
            }
        }

        return CommandResult.Completed;
    }
}
