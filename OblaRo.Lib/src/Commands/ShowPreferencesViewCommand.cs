/*
 * Opens the preferences view without making the caller wait for it. ExecuteOverride starts
 * ShowInternal and completes at once. ShowInternal then shows a fresh view model and invalidates
 * all commands.
 */
using OblaRo.Threading;
using OblaRo.Extensions;
using System.Threading.Tasks;
using OblaRo.ViewModels.Preferences;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowPreferencesViewCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPreferencesViewCommand))]
public class ShowPreferencesViewCommand : Command, IShowPreferencesViewCommand
{
    private Func<IPreferencesViewModel> _factory;

    public ShowPreferencesViewCommand(Func<IPreferencesViewModel> factory, ICommandContext commandContext) : base(commandContext)
    {
        _factory = factory;
        DisplayName = "Show Preferences";
        ExecutionRequires.ValidLicense = false;
    }

    protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // The show task is not awaited, so any fault in it is passed to HandleFaulted under the
        // background-operation log aspect instead of reaching the caller.
        ShowInternal().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        return Task.FromResult(CommandResult.Completed);
    }

    private async Task ShowInternal()
    {
        IPreferencesViewModel viewModel = _factory();
        await CommandContext.NavigationService.Show(viewModel);
        // InvalidateAll runs only after the task returned by Show has completed.
        await CommandContext.CommandManager.InvalidateAll(true);
    }
}
