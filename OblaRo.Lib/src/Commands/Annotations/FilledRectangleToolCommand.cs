/*
 * Picks the filled-rectangle canvas tool by overwriting the tool value in the presentation tool
 * settings, whatever tool was set before; nothing else is read or changed.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Services;
    using OblaRo.Threading;

    public interface IFilledRectangleToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFilledRectangleToolCommand))]
    public class FilledRectangleToolCommand : PresentationCommandBase, IFilledRectangleToolCommand
    {
        /// <summary>
        /// The context passed to the base is where AppSettings is later read from when the command
        /// runs.
        /// </summary>
        public FilledRectangleToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Filled Rectangle";
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Sets the filled-rectangle tool in the shared app settings.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.FilledRectangle;
            // Completed is returned unconditionally; there is no Cancelled case.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
