/*
 * Commands that open a view for a view-model type by asking the navigation service to show it,
 * with hotkey support from the base class. The one-type-argument form fixes the parameter type to
 * object, so callers need no parameter.
 */
using System.Threading.Tasks;
using OblaRo.ViewModels;

namespace OblaRo.Commands
{
    public abstract class ShowViewCommandBase<TViewModel> : ShowViewCommandBase<object, TViewModel> where TViewModel : IViewModel
    {
        protected ShowViewCommandBase(Services.ICommandContext commandContext) : base(commandContext)
        { }
    }

    public abstract class ShowViewCommandBase<TParameter, TViewModel> : HotkeyCommand<TParameter> where TParameter : class where TViewModel : IViewModel
    {
        /// <summary>
        /// Showing a view works without an open case or a valid license.
        /// </summary>
        protected ShowViewCommandBase(Services.ICommandContext commandContext) : base(commandContext)
        {
            ExecutionRequires.ActiveCase = false;
            ExecutionRequires.ValidLicense = false;
        }

        protected override Task<CommandResult> ExecuteOverride(TParameter parameter, Threading.IExecutionStatus status)
        {
            CommandContext.NavigationService.Show<TViewModel>();
            // The result is wrapped in an already-completed task, because this override awaits no
            // asynchronous work.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
