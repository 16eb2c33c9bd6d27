    /*
     * Saves annotation records for a presentation whose active record set holds a Clip, passing
     * the work to the base SaveAnnotationRecords with false as its second argument.
     */
    using System.Threading.Tasks;
    using OblaRo.Models;
    using OblaRo.Properties;
    using OblaRo.Services;
    using OblaRo.ViewModels;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IUpdateClipCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IUpdateClipCommand))]
public class UpdateClipCommand : SaveAnnotationCommandBase, IUpdateClipCommand
{
    public UpdateClipCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Update Clip";
        Category = CommandCategory.Playback;
        InvalidatesWhen.PlaybackStateChanged = true;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        if (!base.CanExecuteOverride(viewModel, caseContext))
            return false;

        // The base check must pass first, and a null view model makes the pattern test false.
        return viewModel?.Content.ActiveRecordSet.MediaRecord is Clip;
    }

    /// <summary>
    /// The task from SaveAnnotationRecords is returned directly, so its result becomes this
    /// command's result.
    /// </summary>
    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        => SaveAnnotationRecords(viewModel, false, caseContext, status);
}
