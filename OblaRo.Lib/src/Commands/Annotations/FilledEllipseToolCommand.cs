/*
 * Switches the active canvas tool to the filled ellipse through the presentation tool settings and
 * always reports Completed.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Threading;
    using OblaRo.Services;

    public interface IFilledEllipseToolCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFilledEllipseToolCommand))]
    public class FilledEllipseToolCommand : PresentationCommandBase, IFilledEllipseToolCommand
    {
        public FilledEllipseToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Filled Ellipse";
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Only the tool choice is written; no view model, case context or loaded media is
            // needed, and the previous tool is simply overwritten.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.FilledEllipse;
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
