/*
 * Selects the line canvas tool by storing it in the shared presentation tool settings; only the
 * tool value changes, and the call finishes synchronously.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Threading;
    using OblaRo.Services;

    public interface ILineToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ILineToolCommand))]
    public class LineToolCommand : PresentationCommandBase, ILineToolCommand
    {
        /// <summary>
        /// The base class keeps the command context, which supplies AppSettings when the command
        /// executes.
        /// </summary>
        public LineToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Line";
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Sets the line tool in the shared app settings.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Line;
            // The finished task carries Completed; there is no path that returns Cancelled.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
