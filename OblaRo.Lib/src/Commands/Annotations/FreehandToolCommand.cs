/*
 * Makes freehand the active canvas tool; the choice lives in app settings, not in the command, so
 * the registered single instance can serve every caller.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Services;
    using OblaRo.Threading;

    public interface IFreehandToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFreehandToolCommand))]
    public class FreehandToolCommand : PresentationCommandBase, IFreehandToolCommand
    {
        public FreehandToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Freehand";
            // The Annotation category groups this with the other drawing tools; the Select command
            // leaves its category unset.
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Sets the freehand tool in the shared app settings.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Freehand;
            // The work is synchronous; the task is already complete when returned.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
