/*
 * Switches the presentation into on-air mode without showing any new content. The command is
 * re-evaluated when record selection, active media or presentation mode change. It is refused
 * while already on air or while the viewer's active canvas is a script canvas holding a
 * designation script.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Drawing.Animation;
using OblaRo.Models;
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Unlike the publish commands, this takes no parameter and acts only on the presentation's current
/// state.
/// </summary>
public interface IPublishOnAirCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPublishOnAirCommand))]
public class PublishOnAirCommand : Command, IPublishOnAirCommand
{
    #region Construction

    public PublishOnAirCommand(ICommandContext commandContext) : base(commandContext)
    {
        this.DisplayName = "Publish On-Air";
        this.Category = CommandCategory.Presentation;

        this.InvalidatesWhen.RecordSelectionChanged = true;
        this.InvalidatesWhen.ActiveMediaChanged = true;
        this.InvalidatesWhen.PresentationModeChanged = true;
    }

    #endregion


    #region Interface Implementations

    //
    // Command
    //

    protected override bool CanExecuteOverride()
    {
        var isPresentingAlready = this.CommandContext.NavigationService.Presentation.IsPresentingOnAir;
        // Designation scripts in the viewer block this command, and so does already being on air.
        var isShowingScript = this.CommandContext.NavigationService.Presentation.Viewer.ActiveCanvas is ScriptCanvas scriptCanvas
            && scriptCanvas.Script is DesignationScript;

        return !isPresentingAlready && !isShowingScript;
    }


    //
    // Command
    //

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // The true argument selects on-air mode; the publish paths pass false.
        await this.CommandContext.NavigationService.Presentation.StartPresenting(true);
        // Completed is returned once StartPresenting finishes; no undo action is recorded and
        // nothing is added to the display.
        return CommandResult.Completed;
    }

    #endregion
}
