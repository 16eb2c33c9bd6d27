/*
 * Provides an alternate Show Next command, registered as a single instance, that hands both its
 * enabled check and its execution to the primary Show Next L2 media command, so it adds no
 * navigation logic of its own.
 */
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Commands.Presentation;

public interface IShowNextL2Media2Command : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowNextL2Media2Command))]
public class ShowNextL2Media2Command : PresentationViewModelCommandBase, IShowNextL2Media2Command
{
    public ShowNextL2Media2Command(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Next (Alternate)";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        // Enabled exactly when the primary Show Next command is, so both bindings stay in step.
        return CommandContext.CommandManager.Commands.Presentation.ShowNextL2Media.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        // Returns the delegated command's task without awaiting it, so that command's result comes
        // back unchanged and this command records no undo entry of its own.
        return CommandContext.CommandManager.Commands.Presentation.ShowNextL2Media.Execute(viewModel);
    }
}
