/*
 * Offers a second entry point for erasing the last annotation. It forwards both the availability
 * check and execution to the EraseBack command looked up through the command manager, so the two
 * behave the same.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Services;
    using OblaRo.Threading;
    using OblaRo.ViewModels.Presentation;

    public interface IEraseBack2Command : ICommand<IPresentationViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IEraseBack2Command))]
    public class EraseBack2Command : PresentationViewModelCommandBase, IEraseBack2Command
    {
        public EraseBack2Command(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Erase Last Annotation (Alternate)";
            this.Category = CommandCategory.Annotation;
        }

        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            return this.CommandContext.CommandManager.Commands.Annotations.EraseBack.CanExecute(viewModel);
        }

        protected override Task<CommandResult> ExecuteOverride(
            IPresentationViewModel viewModel,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Only the view model is passed on; the case context and status given here are not
            // forwarded.
            return this.CommandContext.CommandManager.Commands.Annotations.EraseBack.Execute(viewModel);
        }
    }
}
