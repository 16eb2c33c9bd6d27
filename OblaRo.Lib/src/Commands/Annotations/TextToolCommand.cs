/*
 * Activates the text canvas tool by assigning it in the presentation tool settings, replacing
 * whatever tool was selected; the command has no state and completes synchronously.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Services;
    using OblaRo.Threading;

    /// <summary>
    /// Callers resolve the command through this interface, registered to the class below.
    /// </summary>
    public interface ITextToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ITextToolCommand))]
    public class TextToolCommand : PresentationCommandBase, ITextToolCommand
    {
        public TextToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            // The Annotation category places this with the other drawing tools.
            this.Category = CommandCategory.Annotation;
            this.DisplayName = "Text";
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Sets the text tool in the shared app settings.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Text;
            // The returned task is already complete, carrying Completed.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
