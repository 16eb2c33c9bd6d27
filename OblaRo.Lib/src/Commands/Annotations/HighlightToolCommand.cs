/*
 * Sets highlight as the canvas tool by assigning it in the presentation tool settings, then
 * reports Completed at once, keeping no fields of its own.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Services;
    using OblaRo.Threading;

    public interface IHighlightToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IHighlightToolCommand))]
    public class HighlightToolCommand : PresentationCommandBase, IHighlightToolCommand
    {
        public HighlightToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            // DisplayName and the CanvasTool value are set independently, so renaming one does not
            // change the other.
            this.DisplayName = "Highlight";
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Sets the highlight tool in the shared app settings.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Highlight;
            // Task.FromResult gives an already completed task, so awaiting it continues without
            // waiting.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
