/*
 * Selects the zoom tool in the presentation tool settings and completes at once, without using the
 * case context it receives.
 */
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands.Presentation
{
    public interface IZoomToolCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IZoomToolCommand))]
    public class ZoomToolCommand : PresentationCommandBase, IZoomToolCommand
    {
        public ZoomToolCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Zoom";
        }

        protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
        {
            CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Zoom;
            // No asynchronous work is done, so an already completed task is returned.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
