/*
 * Generic bases for commands that open a dockable view. The one-argument form fixes the parameter
 * type to object and forwards its factory to the two-argument form. On execution, the two-argument
 * form ignores the parameter, builds a view model from the stored factory and hands it to the
 * navigation service docked at the bottom. The result is Completed as soon as showing has started,
 * not when the view closes.
 */
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

/******************************************************************************/
public abstract class ShowDockableViewCommandBase<TViewModel>
    : ShowDockableViewCommandBase<object, TViewModel>
    where TViewModel : IDockableViewModel
{
    /**************************************************************************/
    protected ShowDockableViewCommandBase(
        Func<TViewModel> factory,
        ICommandContext commandContext)
        : base(factory, commandContext)
    {
    }
}

/******************************************************************************/
public abstract class ShowDockableViewCommandBase<TParameter, TViewModel>
    : Command<TParameter>
    where TParameter : class
    where TViewModel : IDockableViewModel
{
    /**************************************************************************/
    protected ShowDockableViewCommandBase(
        Func<TViewModel> factory,
        ICommandContext commandContext)
        : base(commandContext)
    {
        // The factory is stored rather than called here, so constructing the command creates no
        // view.
        _factory = factory;

        // Needs to work without a license
        ExecutionRequires.ValidLicense = false;
    }

    /**************************************************************************/
    protected override Task<CommandResult> ExecuteOverride(
        TParameter? parameter,
        IExecutionStatus status)
    {
        // A new view model is made on every run, so each execution opens another docked view.
        var vm = _factory();
        // Show is not awaited; faults are logged instead of surfacing to the caller.
        CommandContext.NavigationService.Show(vm, DockPosition.DockedBottom)
            .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        // Completed is returned even if showing later fails, because that fault only reaches the
        // log.
        return Task.FromResult(CommandResult.Completed);
    }

    private readonly Func<TViewModel> _factory;
}
