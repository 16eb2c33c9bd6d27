/*
 * Switches the canvas to the filled-polygon tool by writing one value into the presentation tool
 * settings; running it again just rewrites the same value.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Threading;
    using OblaRo.Services;

    /// <summary>
    /// The registration attribute maps this interface to the class below, so callers resolve the
    /// command through it.
    /// </summary>
    public interface IFilledPolygonToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFilledPolygonToolCommand))]
    public class FilledPolygonToolCommand : PresentationCommandBase, IFilledPolygonToolCommand
    {
        public FilledPolygonToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Filled Polygon";
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Sets the filled-polygon tool in the shared app settings.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.FilledPolygon;
            // The setting is already changed when this finished task is returned.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
