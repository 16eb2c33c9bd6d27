    /*
     * Fits the active pane's media to full width at the top with FitLayout.ShowFullWidthAtTop and
     * records the change for undo with this command as the action. Its caption is just Full Width.
     */
    using System.Threading.Tasks;
    using OblaRo.Drawing;
    using OblaRo.Properties;
    using OblaRo.Services;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IZoomFullWidthAtTopCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IZoomFullWidthAtTopCommand))]
public class ZoomFullWidthAtTopCommand : PresentationViewModelCommandBase, IZoomFullWidthAtTopCommand
{
    public ZoomFullWidthAtTopCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Full Width";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        if (viewModel == null)
            return false;

        return viewModel.IsMediaLoaded;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext,
        IExecutionStatus status)
    {
        // Returns Cancelled when no media is loaded; without active pane media it returns
        // Completed and records no change.
        if (viewModel == null || !viewModel.IsMediaLoaded)
            return Task.FromResult(CommandResult.Cancelled);

        if (viewModel?.ActiveCanvas?.ActivePane?.ActiveMedia is { } media)
        {
            var change = FitLayout.ShowFullWidthAtTop(media);
            viewModel.AddUndoAction(change, this);
        }

        return Task.FromResult(CommandResult.Completed);
    }
}
