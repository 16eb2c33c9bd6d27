/*
 * Copies what the display is showing back into the viewer, the reverse of publishing viewer
 * content. The display's active canvas is cloned with a reference, and the first clone is shown in
 * the viewer with every auto-start setting turned off. The undo step is recorded on the viewer,
 * and the clone list is cleared in a finally block whether showing succeeds or throws. The
 * display's own content is left unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Drawing;

namespace OblaRo.Commands.Presentation;

public interface IReversePublishCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IReversePublishCommand))]
public class ReversePublishCommand : Command, IReversePublishCommand
{
    #region Construction

    public ReversePublishCommand(ICommandContext commandContext) : base(commandContext)
    {
        this.DisplayName = "Reverse Publish";
        this.Category = CommandCategory.Presentation;

        this.InvalidatesWhen.PresentationModeChanged = true;
    }

    #endregion


    #region Interface Implementations

    //
    // Command
    //

    protected override bool CanExecuteOverride()
    {
        // Copying back from the display is only offered in off-air mode.
        if (!this.CommandContext.NavigationService.Presentation.IsPresentingOffAir)
        {
            return false;
        }

        return true;
    }


    //
    // Command
    //

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        var presCanvas = this.CommandContext.NavigationService.Presentation.PresentationContent.ActiveCanvas;
        // With nothing on the display there is nothing to copy, so the command cancels before
        // cloning.
        if (presCanvas == null) return CommandResult.Cancelled;

        // Only the first element of the returned list is used, following the same clone pattern
        // the publish command uses for viewer-to-display copies.
        var presClones = await presCanvas.CloneWithReference();

        try
        {
            var presClone = presClones.First();

            // The copy in the viewer must not start timers or playback on its own.
            if (presClone is ScriptCanvas presScript)
            {
                presScript.AutoStartWaitTimers = false;
                presScript.AutoStartAudiovisuals = false;
                presScript.AutoStartDesignations = false;
            }

            var show = await this.CommandContext.NavigationService.Presentation.ViewerContent.ShowCanvas(presClone);

            // The undo action goes on the viewer, since only the viewer's content changed.
            this.CommandContext.NavigationService.Presentation.Viewer.AddUndoAction(show, this);
        }
        finally
        {
            // Runs after the clone is shown or when an exception is thrown, so the list is never
            // left filled.
            presClones.Clear();
        }

        return CommandResult.Completed;
    }

    #endregion
}
