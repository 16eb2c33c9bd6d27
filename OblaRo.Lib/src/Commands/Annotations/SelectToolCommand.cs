/*
 * Switches the active canvas tool to selection through the presentation tool settings and always
 * reports Completed.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Services;
    using OblaRo.Threading;

    public interface ISelectToolCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISelectToolCommand))]
    public class SelectToolCommand : PresentationCommandBase, ISelectToolCommand
    {
        /// <summary>
        /// Only a display name is set; no category is assigned, so Category keeps whatever the base
        /// class gives it.
        /// </summary>
        public SelectToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Select";
        }

        protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
        {
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Select;
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
