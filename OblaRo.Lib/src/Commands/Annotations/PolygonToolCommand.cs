/*
 * Selects the Polyline canvas tool under the display name Polygon by writing it to the
 * presentation tool settings, then returns Completed straight away.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Threading;
    using OblaRo.Services;

    /// <summary>
    /// This interface, not the class, is what the registration attribute exposes to callers.
    /// </summary>
    public interface IPolygonToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPolygonToolCommand))]
    public class PolygonToolCommand : PresentationCommandBase, IPolygonToolCommand
    {
        public PolygonToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            // The label says Polygon while ExecuteOverride assigns CanvasTool.Polyline, so
            // searching by either name alone misses the other.
            this.DisplayName = "Polygon";
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // This command selects CanvasTool.Polyline.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Polyline;
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
