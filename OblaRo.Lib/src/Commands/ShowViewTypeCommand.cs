/*
 * Opens a view for any view-model type passed as the parameter. The type is created through the
 * MvvmCross IoC provider. The instance is shown as a dockable view or as a window, depending on
 * which interface it implements; any other result goes to Guard.ThrowUnexpected.
 */
using OblaRo.Threading;
using System.Threading.Tasks;
using MvvmCross;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowViewTypeCommand : ICommand<Type> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowViewTypeCommand))]
public class ShowViewTypeCommand : Command<Type>, IShowViewTypeCommand
{
    public ShowViewTypeCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show View";
        // A zero interval sets no minimum gap between executions, so the command can run
        // repeatedly in quick succession.
        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;
    }

    protected override async Task<CommandResult> ExecuteOverride(Type viewModelType, IExecutionStatus status)
    {
        IViewModel? viewModel = Mvx.IoCProvider.Create(viewModelType) as IViewModel;
        if (viewModel is IDockableViewModel dockableViewModel)
            await CommandContext.NavigationService.Show(dockableViewModel);
        else if (viewModel is IWindowViewModel windowViewModel)
            await CommandContext.NavigationService.Show(windowViewModel);
        else 
            Guard.ThrowUnexpected(nameof(ExecuteOverride));
        return CommandResult.Completed;
    }
}
