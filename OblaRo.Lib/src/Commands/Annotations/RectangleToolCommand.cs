/*
 * Makes rectangle the active canvas tool by overwriting the tool value in the presentation tool
 * settings; this and the filled-rectangle command write different values to the same setting, so
 * the last one run wins.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Threading;
    using OblaRo.Services;

    public interface IRectangleToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRectangleToolCommand))]
    public class RectangleToolCommand : PresentationCommandBase, IRectangleToolCommand
    {
        /// <summary>
        /// The injected context is handed to the base; no other dependency is needed.
        /// </summary>
        public RectangleToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Rectangle";
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Sets the rectangle tool in the shared app settings.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Rectangle;
            // Returning Completed without awaiting anything keeps the command synchronous.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
