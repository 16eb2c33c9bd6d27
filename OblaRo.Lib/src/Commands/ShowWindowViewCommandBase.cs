/*
 * Shared base for commands that open a window view model. Each execution builds a new view model
 * from the factory, starts showing it without awaiting, and completes at once. The one-argument
 * form fixes the parameter type to object.
 */
using OblaRo.Threading;
using OblaRo.Extensions;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public abstract class ShowWindowViewCommandBase<TViewModel> : ShowWindowViewCommandBase<object, TViewModel>
    where TViewModel : IWindowViewModel
{
    protected ShowWindowViewCommandBase(Func<TViewModel> factory, ICommandContext commandContext) : base(factory, commandContext)
    {
    }
}

public abstract class ShowWindowViewCommandBase<TParameter, TViewModel> : Command<TParameter>
    where TParameter : class where TViewModel : IWindowViewModel
{
    private readonly Func<TViewModel> _factory;


    protected ShowWindowViewCommandBase(Func<TViewModel> factory, ICommandContext commandContext) : base(commandContext)
    {
        _factory = factory;
        // Subclasses inherit the cleared license requirement unless they set it again.
        ExecutionRequires.ValidLicense = false;
    }

    protected override Task<CommandResult> ExecuteOverride(TParameter parameter, IExecutionStatus status)
    {
        TViewModel viewModel = _factory();
        // Because the show is not awaited, any failure is logged through HandleFaulted rather than
        // returned as the command result.
        CommandContext.NavigationService.Show(viewModel).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        return Task.FromResult(CommandResult.Completed);
    }
}
